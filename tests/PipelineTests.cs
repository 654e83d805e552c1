using TALDAREN.Framework.DataPipline.Builder;
using TALDAREN.Framework.DataPipline.DataPoolImpl;
using TALDAREN.Framework.DataPipline.DataProcessingUnitImpl;
using TALDAREN.Framework.DataPipline.DataSourceImpl;
using TALDAREN.Framework.DataPipline.Models;
using TALDAREN.Framework.DataPipline.Models.Metadata;
using TALDAREN.Framework.DataPipline.Services;

namespace TALDAREN.Framework.DataPipline.Tests;

public class PipelineTests
{
    [Fact]
    public void DemoPipelineAnnouncesTableCompleteUntilReleased()
    {
        using var host = new TestHost();
        var inbox = host.Listen("TableComplete#demo-table");
        host.Start(host.Source(new DemoDataSourceConfig("source", 1, new() { { "a", 1 } }))
            .AddProcessingUnit().WithConfig(new DemoUnitConfig("unit", new() { { "b", 2 } }))
            .ToPool().WithConfig(new DemoDataPoolConfig("pool", new MetadataBasicInfo { ID = "demo-table" })));

        var data = inbox.Next();
        Assert.Equal(1, data?["a"]);
        Assert.Equal(2, data?["b"]);

        host.Get<DataPipelineService>().ReleasePipeline("Test", "1");
        inbox.Next(0.1);
        Assert.Null(inbox.Next(2));
    }

    private static TestHost.Inbox EmptyPipeline(TestHost host, string table, string type, string id) =>
        host.StartToTable(host.Source(new DemoDataSourceConfig(table, 1, new())).ToPool(), table, type, id);

    [Fact]
    public void InitPipelineReplacesTheRunningOneAndReleaseGoesByTypeThenAll()
    {
        using var host = new TestHost();
        var service = host.Get<DataPipelineService>();
        var old = EmptyPipeline(host, "old", "Alarm", "1");
        Assert.NotNull(old.Next());
        EmptyPipeline(host, "new", "Alarm", "1");
        old.Next(0.1);
        Assert.Null(old.Next(2));

        EmptyPipeline(host, "second", "Alarm", "2");
        EmptyPipeline(host, "filing", "Filing", "1");
        Assert.Equal(new[] { "Alarm_1", "Alarm_2", "Filing_1" }, service.DataPipeline.Keys.Order());
        service.ReleasePipeline("Alarm");
        Assert.Equal(new[] { "Filing_1" }, service.DataPipeline.Keys);
        service.ReleaseAllPipeline();
        Assert.Empty(service.DataPipeline);
    }

    [Fact]
    public void UnitsThatBreakOrFailKeepMessagesFromLaterParts()
    {
        using var host = new TestHost("x");
        var inbox = host.Listen("TableComplete#judged");
        var metadata = new SIOTMetadataInfo { ID = "judged", MetadataFieldInfos = new() { new() { Name = "x", VariableName = "x" } } };
        host.Start(host.Source(new SIOTListeningDataSourceConfig("listen", metadata, "", ConditionDetail.Unknow, null, TimeUnit.Unknow, true, true))
            .AddProcessingUnit().WithConfig(new LogicalJudgmentUnitConifg("judge", "10 / x > 1"))
            .AddProcessingUnit().WithConfig(new DemoUnitConfig("after", new() { { "after", true } }))
            .ToPool().WithConfig(new DemoDataPoolConfig("pool", metadata)));

        host.Write("x", 0m);
        host.Write("x", 20m);
        host.Write("x", 1m);

        var data = inbox.Next();
        Assert.Equal(1m, data?["x"]);
        Assert.Equal(true, data?["after"]);
    }

    [Fact]
    public void PubSubClientNeverReceivesItsOwnPublication()
    {
        using var host = new TestHost();
        var received = new List<string>();
        var subscriber = host.Get<PubSubClient>();
        subscriber.Init("subscriber");
        subscriber.AddSubscriptionTopic("loop", e => received.Add(e.Topic));
        var other = host.Get<PubSubClient>();
        other.Init("other");

        subscriber.Publish(new DataPipelineEvent("loop", new()));
        Assert.Empty(received);
        other.Publish(new DataPipelineEvent("loop", new()));
        Assert.Single(received);
    }

    [Fact]
    public void DebugInfoListsEveryPartInOrderWithItsConfig()
    {
        using var host = new TestHost();
        var source = new DemoDataSourceConfig("source", 60, new());
        var unit = new DemoUnitConfig("unit", new());
        var pool = new EmptyDemoDataPoolConfig("pool");
        var pipeline = host.Get<DataPipelineBuilder>().BuildDataPipeline(host.Source(source).AddProcessingUnit().WithConfig(unit).ToPool().WithConfig(pool));

        var info = pipeline.CurrentDebugInfo();
        pipeline.Stop();
        Assert.Equal(new[] { "source", "unit", "pool" }, info.Select(p => p.PartsID));
        Assert.Equal(new object[] { source, unit, pool }, info.Select(p => p.Conifg));
        Assert.All(info, p => Assert.True(p.IsQueuecaCheable && p.QueueLength == 0));
    }

    [Fact]
    public void DemoPoolLogsWhatItGetsAndEmptyPoolTakesItSilentlyAnnouncingOnlyWithMetadata()
    {
        using var host = new TestHost();
        var unnamed = host.Listen("TableComplete#");
        var silent = host.Listen("TableComplete#silent");
        host.Start(host.Source(new DemoDataSourceConfig("logged-source", 1, new() { { "v", "logged" } })).ToPool().WithConfig(new DemoDataPoolConfig("logged-pool")), id: "logged");
        host.Start(host.Source(new DemoDataSourceConfig("silent-source", 1, new() { { "v", "silent" } })).ToPool().WithConfig(new EmptyDemoDataPoolConfig("silent-pool", new MetadataBasicInfo { ID = "silent" })), id: "silent");

        Assert.Equal("silent", silent.Next()?["v"]);
        Assert.True(SpinWait.SpinUntil(() => TestHost.Logs.Count(p => p.Message.StartsWith("【logged-pool】Invoked") && p.Message.Contains("logged")) >= 2, TimeSpan.FromSeconds(5)));
        Assert.Null(unnamed.Next(0));
        Assert.DoesNotContain(TestHost.Logs, p => p.Category.EndsWith(nameof(EmptyDemoDataPool)) || p.Message.Contains("silent-pool"));
    }
}
