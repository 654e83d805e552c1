using System.Reflection;
using TALDAREN.Framework.DataPipline.DataProcessingUnitImpl;

namespace TALDAREN.Framework.DataPipline.Tests;

public class FormulaTests
{
    [Fact]
    public void FormulaEditorListsEveryProcessingMethod()
    {
        using var host = new TestHost();
        var descriptions = host.Get<ProcessingMethodDescriptionService>().MethodDescriptions;

        var methods = typeof(ProcessingMethods).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly).Select(p => p.Name);
        Assert.Equal(methods.Order(), descriptions.Select(p => p.FunctionName!).Order());
        Assert.Equal("数学运算", descriptions.Single(p => p.FunctionName == "SUM").Type);
        Assert.Equal("时间函数", descriptions.Single(p => p.FunctionName == "DATEDIF").Type);
        Assert.All(descriptions, p => Assert.Empty(p.IncompatibleTags!));
    }
}
