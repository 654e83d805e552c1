/*
 * Tests the JSON extension helpers: round trips through a string and through a file, and lookup of
 * a value by path. It also tests TriggerExpressionHelper, which finds, replaces and searches for
 * variable names in trigger expressions.
 */
using TALDAREN.Framework.DataPipline.DataSourceImpl;

namespace TALDAREN.Framework.DataPipline.Tests;

public class HelperTests
{
    [Fact]
    public void JsonHelperRoundTripsAndFindsValuesByPath()
    {
        var data = new Dictionary<string, int> { { "a", 1 } };
        Assert.Equal(data, data.ToJsonString().FromJsonString<Dictionary<string, int>>());
        // The GUID folder does not exist yet, so ToJsonFile has to create it for the read back to
        // work.
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "data.json");
        data.ToJsonFile(file);
        Assert.Equal(data, file.FromJsonFile<Dictionary<string, int>>());

        // Paths use dots for members and [n] for array items.
        Assert.True("""{"a":{"b":[{"c":"x"}]}}""".TryGetValueByPath("a.b[0].c", out var value));
        Assert.Equal("x", value);
        Assert.False("""{"a":{"b":1}}""".TryGetValueByPath("a.c", out _));
    }

    [Fact]
    public void TriggerExpressionHelperFindsAndRenamesVariables()
    {
        // The literal true and the operators are not reported as variables; the names come back in
        // order of appearance.
        Assert.Equal(new[] { "A", "B", "C" }, TriggerExpressionHelper.GetTagsFromExpression("A + 1 > B && true || !C"));
        // Only the whole name A outside quotes is replaced. AB and the quoted "A" stay as they
        // are.
        Assert.Equal("X + AB + \"A\"", TriggerExpressionHelper.ReplaceVariables("A + AB + \"A\"", "A", "X"));
        Assert.True(TriggerExpressionHelper.ContainsVariable("A + AB", "AB"));
        Assert.False(TriggerExpressionHelper.ContainsVariable("AB + 'A'", "A"));
    }
}
