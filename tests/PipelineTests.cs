/*
 * Runs pipelines end to end on a TestHost and watches them through inboxes subscribed to pub/sub
 * topics. One such topic is "TableComplete#" plus a table id, which pools announce to. The tests
 * cover replacing and releasing pipelines by type and id, and a failing or false judgment dropping
 * only that message. They also check that a pub/sub client skips its own publications, the debug
 * info of each part, dropping of queued items in a lagging pool, and which pools log or announce.
 */
using TALDAREN.Framework.DataPipline.Builder;
using TALDAREN.Framework.DataPipline.DataPoolImpl;
using TALDAREN.Framework.DataPipline.DataProcessingUnitImpl;
using TALDAREN.Framework.DataPipline.DataSourceImpl;
using TALDAREN.Framework.DataPipline.Models;
using TALDAREN.Framework.DataPipline.Models.Metadata;
using TALDAREN.Framework.DataPipline.Services;
using static TALDAREN.Framework.DataPipline.Tests.TestHost;

namespace TALDAREN.Framework.DataPipline.Tests;

public class PipelineTests
{
    [Fact]
    public void DemoPipelineAnnouncesTableCompleteUntilReleased()
    {
        using var host = new TestHost();
        // The inbox subscribes before the pipeline starts, so the first announcement is not
        // missed.
        var inbox = host.Listen("TableComplete#demo-table");
        host.Start(host.Source(new DemoDataSourceConfig("source", 1, new() { { "a", 1 } }))
            .AddProcessingUnit().WithConfig(new DemoUnitConfig("unit", new() { { "b", 2 } }))
            .ToPool().WithConfig(new DemoDataPoolConfig("pool", new MetadataBasicInfo { ID = "demo-table" })));

        // The source supplies a = 1 and the unit adds b = 2 to the same message.
        var data = inbox.Next();
        Assert.Equal(1, data?["a"]);
        Assert.Equal(2, data?["b"]);

        host.Get<DataPipelineService>().ReleasePipeline("Test", "1");
        // One announcement may already be on its way, so it is drained first; after that, two
        // seconds pass with none.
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
        // Starting again with the same type and id stops the old pipeline, so its inbox goes
        // quiet.
        EmptyPipeline(host, "new", "Alarm", "1");
        old.Next(0.1);
        Assert.Null(old.Next(2));

        EmptyPipeline(host, "second", "Alarm", "2");
        EmptyPipeline(host, "filing", "Filing", "1");
        // Pipelines are keyed as type_id.
        Assert.Equal(new[] { "Alarm_1", "Alarm_2", "Filing_1" }, service.DataPipeline.Keys.Order());
        // Releasing by type alone removes every id of that type.
        service.ReleasePipeline("Alarm");
        Assert.Equal(new[] { "Filing_1" }, service.DataPipeline.Keys);
        service.ReleaseAllPipeline();
        Assert.Empty(service.DataPipeline);
    }

    private static SIOTListeningDataSourceConfig ListenToX(string id, SIOTMetadataInfo metadata) => new(id, metadata, "", ConditionDetail.Unknow, null, TimeUnit.Unknow, true, true);

    [Fact]
    public void PartsThatBreakOrFailKeepMessagesFromLaterParts()
    {
        using var host = new TestHost("x");
        var inbox = host.Listen("TableComplete#judged");
        var metadata = new SIOTMetadataInfo { ID = "judged", MetadataFieldInfos = new() { new() { Name = "x", VariableName = "x" } } };
        // For "10 / x > 1", x = 0 divides by zero and fails, and x = 20 gives 0.5, which is false.
        // Only x = 1 gives 10 > 1 and reaches the pool, still carrying "after" from the unit
        // behind the judge. The earlier failure and false result do not block it.
        host.Start(host.Source(ListenToX("listen", metadata))
            .AddProcessingUnit().WithConfig(new LogicalJudgmentUnitConifg("judge", "10 / x > 1"))
            .AddProcessingUnit().WithConfig(new DemoUnitConfig("after", new() { { "after", true } }))
            .ToPool().WithConfig(new DemoDataPoolConfig("pool", metadata)));
        var pooled = host.Listen("TableComplete#pooled");
        host.Start(host.Source(ListenToX("listen-pooled", metadata)).ToPool().WithConfig(new HostPoolConfig("host-pool", "pooled")), id: "pooled");

        host.Write("x", 0m);
        host.Write("x", 20m);
        host.Write("x", 1m);

        var data = inbox.Next();
        Assert.Equal(1m, data?["x"]);
        Assert.Equal(true, data?["after"]);
        Assert.Equal(20m, pooled.Next()?["x"]);
    }

    [Fact]
    public void PubSubClientNeverReceivesItsOwnPublication()
    {
        using var host = new TestHost();
        var received = new List<string>();
        var once = host.Get<PubSubClient>();
        once.Init("once");
        once.AddSubscriptionTopic("loop", e => once.RemoveSubscriptionTopic("loop"));
        var subscriber = host.Get<PubSubClient>();
        subscriber.Init("subscriber");
        subscriber.AddSubscriptionTopic("loop", e => received.Add(e.Topic));
        var other = host.Get<PubSubClient>();
        other.Init("other");

        // The subscriber publishes on a topic it subscribes to, and its own handler is not called.
        subscriber.Publish(new DataPipelineEvent("loop", new()));
        Assert.Empty(received);
        other.Publish(new DataPipelineEvent("loop", new()));
        Assert.Single(received);
        // An empty DataMessage yields just the "DataFlow#" prefix.
        Assert.Equal("DataFlow#", other.GetDataFlowOutputTopic(new DataMessage()));
    }

    [Fact]
    public void DebugInfoListsEveryPartInOrderWithItsConfig()
    {
        using var host = new TestHost();
        var source = new DemoDataSourceConfig("source", 60, new());
        var unit = new DemoUnitConfig("unit", new());
        var pool = new EmptyDemoDataPoolConfig("pool");
        var pipeline = host.Get<DataPipelineBuilder>().BuildDataPipeline(host.Source(source).AddProcessingUnit().WithConfig(unit).ToPool().WithConfig(pool));

        // Debug info is read from a pipeline that was built but never started, so every queue is
        // still empty.
        var info = pipeline.CurrentDebugInfo();
        pipeline.Stop();
        Assert.Equal(new[] { "source", "unit", "pool" }, info.Select(p => p.PartsID));
        // Each part reports the same config object that was passed to the builder.
        Assert.Equal(new object[] { source, unit, pool }, info.Select(p => p.Conifg));
        Assert.All(info, p => Assert.True(p.IsQueuecaCheable && p.QueueLength == 0));

        using var laggingHost = new TestHost("x");
        var inbox = laggingHost.Listen("TableComplete#lagging");
        var lagging = new DiscardingHostPoolConfig("lagging-pool", "lagging");
        // With the gate closed, the pool stays blocked inside its handling of the first message.
        lagging.Gate.Reset();
        var metadata = new SIOTMetadataInfo { ID = "lagging", MetadataFieldInfos = new() { new() { Name = "x", VariableName = "x" } } };
        var running = laggingHost.Start(laggingHost.Source(ListenToX("lagging-source", metadata)).ToPool().WithConfig(lagging));
        var queued = laggingHost.Listen("DataFlow#[DataSource:lagging-source]"); // 在数据池之后收到，即数据池已入队
        laggingHost.Write("x", 5m);
        Assert.NotNull(queued.NextMessage());
        // Waits until the pool has taken 5 off its queue and is held at the gate, so the queue is
        // empty.
        Assert.True(SpinWait.SpinUntil(() => running.CurrentDebugInfo().Last().QueueLength == 0, TimeSpan.FromSeconds(5)));
        foreach (var x in new[] { 6m, 7m, 8m })
        {
            laggingHost.Write("x", x);
            Assert.NotNull(queued.NextMessage());
        }
        // 6, 7 and 8 arrive while the pool is blocked. The queue keeps only the newest, so its
        // length is 1 and 6 and 7 are dropped.
        Assert.Equal(1, running.CurrentDebugInfo().Last().QueueLength);
        lagging.Gate.Set();
        // Opening the gate lets 5 and then 8 through, and nothing else follows within a second.
        Assert.Equal(new object?[] { 5m, 8m, null }, new[] { inbox.Next(), inbox.Next(), inbox.Next(1) }.Select(p => p?["x"]));
    }

    [Fact]
    public void DemoPoolLogsWhatItGetsAndEmptyPoolTakesItSilentlyAnnouncingOnlyWithMetadata()
    {
        using var host = new TestHost();
        var unnamed = host.Listen("TableComplete#");
        var silent = host.Listen("TableComplete#silent");
        // A demo pool without metadata logs each message it receives but announces nothing, so the
        // unnamed inbox stays empty.
        host.Start(host.Source(new DemoDataSourceConfig("logged-source", 1, new() { { "v", "logged" } })).ToPool().WithConfig(new DemoDataPoolConfig("logged-pool")), id: "logged");
        // The empty pool with metadata announces to its table but writes no log under its own
        // category or name.
        host.Start(host.Source(new DemoDataSourceConfig("silent-source", 1, new() { { "v", "silent" } })).ToPool().WithConfig(new EmptyDemoDataPoolConfig("silent-pool", new MetadataBasicInfo { ID = "silent" })), id: "silent");

        Assert.Equal("silent", silent.Next()?["v"]);
        // At least two periodic messages from the one-second source must appear in the log.
        Assert.True(SpinWait.SpinUntil(() => TestHost.Logs.Count(p => p.Message.StartsWith("【logged-pool】Invoked") && p.Message.Contains("logged")) >= 2, TimeSpan.FromSeconds(5)));
        Assert.Null(unnamed.Next(0));
        Assert.DoesNotContain(TestHost.Logs, p => p.Category.EndsWith(nameof(EmptyDemoDataPool)) || p.Message.Contains("silent-pool"));
    }
}
