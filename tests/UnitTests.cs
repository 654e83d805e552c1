/*
 * Checks each processing unit in two ways: through a full TestHost pipeline (source, unit, pool),
 * reading the data the pool announces, or by calling the unit directly through TestHost.Handle and
 * inspecting the flow record's IsBreak, IsError and Payload. Units built on a
 * DynamicExpressResultLastValueShareCache are started first, and tests that share one cache
 * instance across units check the previous-value state the units leave behind.
 */
using Microsoft.Extensions.Logging.Abstractions;
using TALDAREN.Framework.DataPipline.Abstractions;
using TALDAREN.Framework.DataPipline.DataProcessingUnitImpl;
using TALDAREN.Framework.DataPipline.DataSourceImpl;
using TALDAREN.Framework.DataPipline.Services;
using TALDAREN.Unit.RuntimeValue.Abstractions;
using TALDAREN.Unit.RuntimeValue.Models;

namespace TALDAREN.Framework.DataPipline.Tests;

public class UnitTests
{
    [Fact]
    public void EnvironmentUnitAddsTheMessageTimeAndAnId()
    {
        using var host = new TestHost();
        // The demo source gets an empty input, so every key the pool reports comes from the
        // environment unit.
        var message = host.StartToTable(host.Source(new DemoDataSourceConfig("source", 1, new()))
            .AddProcessingUnit().WithConfig(new EnvironmentUnitConfig("environment")).ToPool(), "environment").NextMessage()!;
        var data = message.GetFlowDynamicParamMap();
        // The timestamp is expected to equal the message's own CreateTime, not the time the unit
        // ran.
        Assert.Equal(message.CreateTime, data[ModelConst.TimeStampName]);
        Assert.IsType<long>(data[ModelConst.IdName]);
    }

    [Fact]
    public void LogicalJudgmentCarriesItsResultAndPassesFalseWhenCalculationOnly()
    {
        using var host = new TestHost();
        // With x = 3, "x > 5" is false; the final true flag lets the message reach the pool anyway
        // instead of being stopped.
        var data = host.Run(new LogicalJudgmentUnitConifg("judge", "x > 5", "大于5", true), new() { { "x", 3 } });
        // The result is expected under both the fixed key and the name given in the config.
        Assert.Equal(false, data?["LogicalJudgmentResultDataKey"]);
        Assert.Equal(false, data?["大于5"]);
    }

    /// <summary>
    /// Starts the unit and returns the same instance, so tests can build and start it in one
    /// expression.
    /// </summary>
    private static T Started<T>(T unit) where T : IRunningControl
    {
        unit.Start();
        return unit;
    }

    [Fact]
    public void LogicalJudgmentSeesThePreviousMessageAndStopsOnFalseOrFailure()
    {
        // Both units below share this cache instance.
        var cache = new DynamicExpressResultLastValueShareCache();
        var previous = Started(new LogicalJudgmentUnit(new LogicalJudgmentUnitConifg("previous", "x > PREVALUE(x)"), cache));
        // The first message has no previous x, so the expression is expected to fail with an error
        // record rather than a break.
        var failed = TestHost.Handle(previous, new() { { "x", 1 } });
        Assert.True(failed.IsError);
        // The seeded source record comes first, so the unit's record is expected at step 1.
        Assert.Equal(("previous", 1), (failed.NodeID, failed.StepIndex));
        // From 1 to 3 the comparison is true and the message passes, so the x from the failed
        // message still served as the previous value.
        var rise = TestHost.Handle(previous, new() { { "x", 3 } });
        Assert.False(rise.IsBreak || rise.IsError);
        // 2 > 3 is false, and without the calculation-only flag the message is stopped.
        Assert.True(TestHost.Handle(previous, new() { { "x", 2 } }).IsBreak);

        var counter = Started(new LogicalJudgmentUnit(new LogicalJudgmentUnitConifg("counter", "Change(x, 100) * 2 == 8"), cache));
        TestHost.Handle(counter, new() { { "x", 98 } });
        // The expression holds only if Change yields 4 for a step from 98 to 2 with 100 as its
        // second argument.
        Assert.Equal(true, TestHost.Handle(counter, new() { { "x", 2 } }).Payload?.Data["LogicalJudgmentResultDataKey"]);
    }

    [Fact]
    public void FormulaCountsBooleansAsNumbers()
    {
        using var host = new TestHost();
        var data = host.Run(new FormulaCalculationUnitConfig("formula", "a * 10 + flag + true", "结果"), new() { { "a", 2 }, { "flag", true } });
        // a * 10 + flag + true = 2 * 10 + 1 + 1 = 22, and the result comes back as a decimal.
        Assert.Equal(22m, data?["结果"]);
    }

    [Fact]
    public void FailingFormulaGivesNullAndLetsTheMessageOn()
    {
        var unit = Started(new FormulaCalculationUnit(new FormulaCalculationUnitConfig("formula", "a / 0", "结果"), new DynamicExpressResultLastValueShareCache()));
        var info = TestHost.Handle(unit, new() { { "a", 1 } });
        Assert.False(info.IsBreak || info.IsError);
        // Division by zero leaves the result key present but null, and the message continues.
        Assert.Null(info.Payload?.Data["结果"]);
    }

    [Fact]
    public void EdgeJudgmentPassesOnlyItsEdge()
    {
        using var host = new TestHost();
        // The first value seen is expected to count as an edge, so a lone true passes.
        var data = host.Run(new ChangeEdgeJudgmentUnitConfig("edge"), new() { { "LogicalJudgmentResultDataKey", true } });
        Assert.Equal(true, data?["ChangeEdgeJudgmentResult"]);
    }

    [Fact]
    public void EdgeJudgmentModesOnASequence()
    {
        // Each mode gets a new unit, so every run starts without a previous value.
        var sequence = new[] { true, true, false, false, true, false };
        bool[] Passed(EdgeJudgmentMode mode, bool calculationOnly = false)
        {
            var unit = new ChangeEdgeJudgmentUnit(new ChangeEdgeJudgmentUnitConfig("edge", mode, calculationOnly));
            return sequence.Select(p => !TestHost.Handle(unit, new() { { "LogicalJudgmentResultDataKey", p } }).IsBreak).ToArray();
        }

        // Changed passes the first value and every value that differs from the one before: indices
        // 0, 2, 4 and 5.
        Assert.Equal(new[] { true, false, true, false, true, true }, Passed(EdgeJudgmentMode.Changed));
        // Rising passes a true that follows anything but true: index 0 as the first value, and
        // index 4 after a false.
        Assert.Equal(new[] { true, false, false, false, true, false }, Passed(EdgeJudgmentMode.Rising));
        // Draping passes a false that follows a true: index 2 and index 5.
        Assert.Equal(new[] { false, false, true, false, false, true }, Passed(EdgeJudgmentMode.Draping));
        // With calculation-only on, Rising breaks nothing, so every message passes.
        Assert.All(Passed(EdgeJudgmentMode.Rising, true), Assert.True);
        // A message without the judgment result key is expected to give an error record.
        Assert.True(TestHost.Handle(new ChangeEdgeJudgmentUnit(new ChangeEdgeJudgmentUnitConfig("edge")), new() { { "x", true } }).IsError);
    }

    [Fact]
    public void JsonParseGivesPathValues()
    {
        using var host = new TestHost();
        var data = host.Run(new JsonParseProcessingUnitConfig("json", "json"), new() { { "json", """{"a":{"b":[1,{"c":"x"}]}}""" } });
        // Keys start at ROOT and index arrays in brackets; a JSON integer comes back as long.
        Assert.Equal(1L, data?["ROOT.a.b[0]"]);
        Assert.Equal("x", data?["ROOT.a.b[1].c"]);
    }

    [Fact]
    public void JsonParseLeavesAMissingKeyOrBadJsonAsItWas()
    {
        var unit = new JsonParseProcessingUnit(new JsonParseProcessingUnitConfig("json", "json"), NullLogger<JsonParseProcessingUnit>.Instance);
        // A null Payload means the unit added no data: first because the configured key is
        // missing, then because the JSON does not parse.
        Assert.Null(TestHost.Handle(unit, new() { { "other", "{}" } }).Payload);
        Assert.Null(TestHost.Handle(unit, new() { { "json", "{bad" } }).Payload);
    }

    [Fact]
    public void XmlParseGivesPathValues()
    {
        using var host = new TestHost();
        var data = host.Run(new XMLParseProcessingUnitConfig("xml", "xml"), new() { { "xml", """<root id="1"><item>a</item><item>b</item><child><name>n</name></child><empty/><!--note--></root>""" } });
        // Equality with this exact dictionary means the input key stays and no other keys appear:
        // attributes become root.id, repeated elements are indexed, an empty element gives "", and
        // a comment is keyed #comment.
        Assert.Equal(new Dictionary<string, object> { { "xml", data!["xml"] }, { "root.id", "1" }, { "root.item[0]", "a" }, { "root.item[1]", "b" }, { "root.child.name", "n" }, { "root.empty", "" }, { "root.#comment", "note" } }, data);
    }

    [Fact]
    public void XmlParseLeavesBadXmlAsItWas()
    {
        var unit = new XMLParseProcessingUnit(new XMLParseProcessingUnitConfig("xml", "xml"), NullLogger<XMLParseProcessingUnit>.Instance);
        // An unclosed root element fails to parse, so no data is added.
        Assert.Null(TestHost.Handle(unit, new() { { "xml", "<root>" } }).Payload);
    }

    [Fact]
    public void ExtractionReadsTagsWithTheNewestUpdateTime()
    {
        using var host = new TestHost("A", "B");
        host.Write("A", 1);
        host.Write("B", 2);
        var data = host.Run(new SIOTExtractionDataProcessingUnitConfig("extract", new[] { "A", "B" }, true), new());
        Assert.Equal(1, data?["A"]);
        Assert.Equal(2, data?["B"]);
        // B is written after A, so the extraction time is expected to be B's update time.
        Assert.Equal(host.Device.GetEntity("B")!.UpdateTime, data?["SITOExtractionTimeKey"]);
    }

    private sealed class BadQualityCache : IVariableDataCache
    {
        public event EventHandler<TagChangedEventArgs>? TagChanged { add { } remove { } }

        /// <summary>
        /// Every tag reads as 1 with Bad quality, whatever the name; TagChanged handlers are
        /// dropped.
        /// </summary>
        public VariableValue? GetEntity(string tagName) => new() { Value = 1, DataQuality = DataQuality.Bad, UpdateTime = DateTime.Now };
    }

    [Fact]
    public void ExtractionCheckingQualityStopsOnAMissingOrBadTag()
    {
        using var host = new TestHost("A");
        var config = new SIOTExtractionDataProcessingUnitConfig("extract", new[] { "A" }, true);
        // A is declared on the device but never written, so the quality check stops the message.
        Assert.True(TestHost.Handle(new SIOTExtractionDataProcessingUnit(config, host.Device), new()).IsBreak);
        Assert.True(TestHost.Handle(new SIOTExtractionDataProcessingUnit(config, new BadQualityCache()), new()).IsBreak);
        // The config is changed after the first two units were built; only the unit built next
        // sees the check turned off.
        config.IsCheckDataQuality = false;
        Assert.False(TestHost.Handle(new SIOTExtractionDataProcessingUnit(config, host.Device), new()).IsBreak);
    }

    private sealed class OfflineWriter : IVariableTypeDeterminer
    {
        /// <summary>
        /// Every write faults with an IOException, so the unit's handling of a failed write is
        /// exercised.
        /// </summary>
        public Task<OperateResult<Dictionary<string, DataQuality>>> WriteVariableAsync(Dictionary<string, object> values, CancellationToken cancellationToken, string? source, string? userName) =>
            Task.FromException<OperateResult<Dictionary<string, DataQuality>>>(new IOException("offline"));
    }

    [Fact]
    public void WriteSendsMappedValuesAndLeavesRefusedOnesOut()
    {
        using var host = new TestHost("A");
        var config = new SIOTWriteDataProcessingUnitConfig("write", new() { { "A", "v" }, { "Missing", "v" } });
        var data = host.Run(config, new() { { "v", 5 } });
        Assert.Equal(5, host.Device.GetEntity("A")?.Value);
        // "Missing" is not a device tag, so only A appears in the written map.
        Assert.Equal(new Dictionary<string, object> { { "A", 5 } }, data?["WrittenResultMapDataKey"]);
        var offline = new SIOTWriteDataProcessingUnit(config, new OfflineWriter(), NullLogger<SIOTWriteDataProcessingUnit>.Instance);
        // A failed write is expected to leave an empty map rather than an error.
        Assert.Equal(new Dictionary<string, object>(), TestHost.Handle(offline, new() { { "v", 5 } }).Payload?.Data["WrittenResultMapDataKey"]);
    }

    [Fact]
    public void UnitsSharingALastValueKeySeeEachOthersValuesUntilReleased()
    {
        var cache = new DynamicExpressResultLastValueShareCache();
        // The fourth argument gives both units the same last-value key, so second's PREVALUE reads
        // what first recorded.
        var first = Started(new FormulaCalculationUnit(new FormulaCalculationUnitConfig("first", "x", "y", "shared"), cache));
        var second = Started(new FormulaCalculationUnit(new FormulaCalculationUnitConfig("second", "PREVALUE(x)", "y", "shared"), cache));
        TestHost.Handle(first, new() { { "x", 7 } });
        // PREVALUE(x) gives first's 7, not second's own 1, returned as a decimal.
        Assert.Equal(7m, TestHost.Handle(second, new() { { "x", 1 } }).Payload?.Data["y"]);

        first.Stop();
        second.Stop();
        // Stopping both units is expected to leave nothing in the cache under the shared key.
        Assert.Empty(cache.GetValue("shared"));
    }
}
