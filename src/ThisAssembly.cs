using System.CodeDom.Compiler;

/// <inheritdoc />
[GeneratedCode("Nerdbank.GitVersioning.Tasks", "3.6.139.59561")]
[global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
internal static class ThisAssembly
{
    /// <summary>
    /// The version number for this assembly.
    /// </summary>
    internal const string AssemblyVersion = "2.16.0.0";

    /// <summary>
    /// The informational version number for this assembly.
    /// </summary>
    internal const string AssemblyInformationalVersion = "2.16.1.1+53f9e92aa0";

    /// <summary>
    /// The full SemVer2 version number for this assembly.
    /// </summary>
    internal const string AssemblyFileVersion = "2.16.1.1";

    /// <summary>
    /// The MSBuild project name.
    /// </summary>
    internal const string AssemblyTitle = "TALDAREN.Framework.DataPipline";

    /// <summary>
    /// The build configuration (e.g., Debug or Release).
    /// </summary>
    internal const string AssemblyConfiguration = "Release";

    /// <summary>
    /// Indicates whether this is a prerelease build.
    /// </summary>
    internal const bool IsPrerelease = false;

    /// <summary>
    /// Indicates whether this is a public release build.
    /// </summary>
    internal const bool IsPublicRelease = true;

    /// <summary>
    /// The root namespace of the assembly.
    /// </summary>
    internal const string RootNamespace = "TALDAREN.Framework.DataPipline";

    /// <summary>
    /// The name of the assembly.
    /// </summary>
    internal const string AssemblyName = "TALDAREN.Framework.DataPipline";

    /// <summary>
    /// The date and time (UTC) of the git commit.
    /// </summary>
    internal static readonly global::System.DateTime GitCommitDate = new global::System.DateTime(638584512980000000L, global::System.DateTimeKind.Utc);

    /// <summary>
    /// The git commit ID.
    /// </summary>
    internal const string GitCommitId = "53f9e92aa0d7ef3e0de5c8ef7836f2865cc098e7";
}
