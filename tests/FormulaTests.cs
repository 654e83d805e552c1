/*
 * Tests the formula functions. The editor's description service must list exactly the public
 * instance methods declared on ProcessingMethods, with their categories. A formula unit must
 * evaluate an expression that calls these functions by name. The date, logic, math and text
 * functions are checked directly on one shared ProcessingMethods instance, and GetInfos is checked
 * for each function's parameter names.
 */
using System.Reflection;
using TALDAREN.Framework.DataPipline.DataProcessingUnitImpl;
using TALDAREN.Framework.DataPipline.Services;

namespace TALDAREN.Framework.DataPipline.Tests;

public class FormulaTests
{
    [Fact]
    public void FormulaEditorListsEveryProcessingMethod()
    {
        using var host = new TestHost();
        var descriptions = host.Get<ProcessingMethodDescriptionService>().MethodDescriptions;

        // DeclaredOnly drops inherited members such as ToString, so only the functions are
        // compared. Both sides are sorted, so listing order does not matter.
        var methods = typeof(ProcessingMethods).GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly).Select(p => p.Name);
        Assert.Equal(methods.Order(), descriptions.Select(p => p.FunctionName!).Order());
        Assert.Equal("数学运算", descriptions.Single(p => p.FunctionName == "SUM").Type);
        Assert.Equal("时间函数", descriptions.Single(p => p.FunctionName == "DATEDIF").Type);
        // Assert.Empty also fails on null, so each description must carry a non-null, empty tag
        // list.
        Assert.All(descriptions, p => Assert.Empty(p.IncompatibleTags!));
    }

    private static readonly ProcessingMethods Methods = new();

    [Fact]
    public void FormulaCallsProcessingMethodsByName()
    {
        // With a = 1, SUM(1, 2) is 3 and LEN("abc") is 3, so the result field holds 6 as a
        // decimal.
        var unit = new FormulaCalculationUnit(new FormulaCalculationUnitConfig("formula", "SUM(a, 2) + LEN(\"abc\")", "结果"), new DynamicExpressResultLastValueShareCache());
        unit.Start();
        Assert.Equal(6m, TestHost.Handle(unit, new() { { "a", 1 } }).Payload?.Data["结果"]);
    }

    [Fact]
    public void DateFunctions()
    {
        // 2024 is a leap year, so January 1 to March 1 is 31 + 29 = 60 days. That is also two
        // whole months and no whole year.
        Assert.Equal(new[] { 60, 2, 0 }, new[] { "D", "M", "Y" }.Select(p => Methods.DATEDIF("2024-01-01", "2024-03-01", p)));
        // November 15 to February 20 is three whole months plus five days. December 30 to January
        // 2 gives 0 years even though the calendar year changes, so whole years are counted, not
        // year numbers.
        Assert.Equal((3, 0), (Methods.DATEDIF("2023-11-15", "2024-02-20", "M"), Methods.DATEDIF("2023-12-30", "2024-01-02", "Y")));
        Assert.Throws<NotSupportedException>(() => Methods.DATEDIF("2024-01-01", "2024-03-01", "W"));
        // DAYS subtracts its second date from its first, so swapping the arguments flips the sign.
        Assert.Equal((60, -60), (Methods.DAYS("2024-03-01", "2024-01-01"), Methods.DAYS("2024-01-01", "2024-03-01")));
        // March 2024 has 21 weekdays, since ten days fall on weekends. Removing the holiday on
        // Friday March 8 leaves 20.
        Assert.Equal(20, Methods.NETWORKDAYS("2024-03-01", "2024-03-31", new[] { "2024-03-08" }));
        // March 3 is a Sunday, so only Monday the 4th and Tuesday the 5th count, with both ends
        // inclusive. A null holiday list is accepted.
        Assert.Equal(2, Methods.NETWORKDAYS("2024-03-03", "2024-03-05", null!));
        // March 15, 2024 is a Friday. Type 1 counts from Sunday = 1, type 2 from Monday = 1 and
        // type 3 from Monday = 0, giving 6, 5 and 4.
        Assert.Equal(new[] { 6, 5, 4 }, new[] { 1, 2, 3 }.Select(p => Methods.WEEKDAY("2024-03-15", p)));
        Assert.Equal(7, Methods.WEEKDAY("2024-03-17", 2));
        // With type 1, weeks start on Sunday. Week 1 is January 1 to 6, and March 15 (day 75)
        // falls nine weeks after January 7, in week 11.
        Assert.Equal(11, Methods.WEEKNUM(new DateTime(2024, 3, 15), 1));
        Assert.Equal(7, Methods.WORKDAY("2024-03-01", 10, null!));
    }

    [Fact]
    public void LogicFunctions()
    {
        Assert.Equal((1, 2), (Methods.IF(true, 1, 2), Methods.IF(false, 1, 2)));
        Assert.Equal((true, false), (Methods.AND(true, true), Methods.AND(true, false)));
        Assert.Equal((true, false), (Methods.OR(false, true), Methods.OR(false, false)));
        Assert.True(Methods.NOT(false));
    }

    [Fact]
    public void MathFunctions()
    {
        // Only decimal arguments are added. The string, the null and the int 5 are all skipped,
        // giving 1 + 2 = 3.
        Assert.Equal(3m, Methods.SUM(1m, 2m, "x", null!, 5));
        Assert.Equal(2m, Methods.COUNT(1m, "a", 2m));
        Assert.Equal(3m, Methods.AVERAGE(1m, 2m, 6m));
        // An even count averages the two middle sorted values, (2 + 3) / 2 = 2.5. An odd count
        // takes the middle one.
        Assert.Equal((2.5m, 2m), (Methods.MEDIAN(4m, 1m, 3m, 2m), Methods.MEDIAN(3m, 1m, 2m)));
        // Midpoints round away from zero for both signs. Banker's rounding would give 2.34
        // instead.
        Assert.Equal((2.35m, -2.35m), (Methods.ROUND(2.345m, 2), Methods.ROUND(-2.345m, 2)));
        Assert.Equal((2.35m, 2.34m), (Methods.ROUNDUP(2.341m, 2), Methods.ROUNDDOWN(2.349m, 2)));
        // ROUNDUP moves away from zero and ROUNDDOWN toward zero, for negative numbers too.
        Assert.Equal((-2.35m, -2.34m), (Methods.ROUNDUP(-2.341m, 2), Methods.ROUNDDOWN(-2.349m, 2)));
        // The upper bound is inclusive, so 100 draws from 0 to 1 should include a 1.
        Assert.Contains(1m, Enumerable.Range(0, 100).Select(_ => Methods.RANDBETWEEN(0, 1)));
    }

    [Fact]
    public void TextFunctions()
    {
        Assert.Equal(("ab", "bcd", "ef"), (Methods.LEFT("abcdef", 2), Methods.MID("abcdef", 2, 3), Methods.RIGHT("abcdef", 2)));
        // MID starts counting at 1. Counts that run past the end are cut at the string's length.
        Assert.Equal(("ab", "b", "ab"), (Methods.LEFT("ab", 5), Methods.MID("ab", 2, 5), Methods.RIGHT("ab", 5)));
        // REPLACE swaps the three characters starting at position 2 ("bcd") for "x".
        Assert.Equal("axef", Methods.REPLACE("abcdef", 2, 3, "x"));
        // TEXT also accepts a date given as a string, which it parses before formatting.
        Assert.Equal(("1.50", "2024-03-15", "2024"), (Methods.TEXT(1.5m, "0.00"), Methods.TEXT(new DateTime(2024, 3, 15), "yyyy-MM-dd"), Methods.TEXT("2024-03-15", "yyyy")));
        Assert.Equal(("A", "é"), (Methods.CHAR(65), Methods.CHAR(233)));
        // Only codes from 1 to 255 are accepted; 0 and 256 both throw.
        Assert.Throws<ArgumentException>(() => Methods.CHAR(0));
        Assert.Throws<ArgumentException>(() => Methods.CHAR(256));
    }

    [Fact]
    public void GetInfosListsTheFunctionsWithTheirParameters()
    {
        var infos = ProcessingMethods.GetInfos();
        Assert.Equal(new[] { "a", "b", "jiejiari" }, infos.Single(p => p.Name == "NETWORKDAYS").Paramters.Select(p => p.Name));
        Assert.Contains(infos, p => p.Name == "UPPER");
    }
}
