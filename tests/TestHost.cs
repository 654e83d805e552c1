/*
 * Sets up a test host for pipeline tests: one Autofac container with the library's registrations,
 * an in-memory event bus, and one in-memory device that serves as the variable cache, query
 * service and writer. Tests build a pipeline with Source, start it with Start or StartToTable, and
 * read what a pool announces through an Inbox filled by a bus subscription; Run chains these steps
 * for a single unit. Handle skips the host and feeds one message straight to a unit. Log output
 * from every host in the process goes to one static queue.
 */
using System.Collections.Concurrent;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TALDAREN.EventBus;
using TALDAREN.EventBus.Abstractions;
using TALDAREN.Framework.DataPipline.Abstractions;
using TALDAREN.Framework.DataPipline.Builder;
using TALDAREN.Framework.DataPipline.DataPoolImpl;
using TALDAREN.Framework.DataPipline.DataSourceImpl;
using TALDAREN.Framework.DataPipline.Models.Metadata;
using TALDAREN.Framework.DataPipline.Extensions;
using TALDAREN.Framework.DataPipline.Models;
using TALDAREN.Framework.DataPipline.Services;
using TALDAREN.Unit;
using TALDAREN.Unit.RuntimeValue.Abstractions;
using TALDAREN.Unit.Variable.Abstractions;
using WELDEREX.Threading;

namespace TALDAREN.Framework.DataPipline.Tests;

/// <summary>
/// 按宿主的方式接入本库：AddDataPipline、Autofac、进程内事件总线、设备替身、UseDataPipline
/// </summary>
public sealed class TestHost : IDisposable
{
    /// <summary>
    /// 经 ApplicationLogging 写出的日志（类别, 内容）
    /// </summary>
    public static readonly ConcurrentQueue<(string Category, string Message)> Logs = new();

    /// <summary>
    /// Runs once per process and replaces the global logger factory, so Logs collects entries from
    /// every host and test, not just the current one; the Information minimum filters out Debug and
    /// Trace before CaptureLogger sees them.
    /// </summary>
    static TestHost() => ApplicationLogging.LoggerFactory = LoggerFactory.Create(b => b.AddProvider(new CaptureProvider()).SetMinimumLevel(LogLevel.Information));

    private readonly IContainer _container;

    public TestHost(params string[] tags)
    {
        // One device instance is registered under all three variable interfaces, so values written
        // through Write are what extraction units read back.
        Device = new InMemoryVariableDevice(tags);
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddDataPipline();
        services.AddTransient<HostPool>();
        services.AddSingleton<IEventBus, InMemoryEventBus>();
        services.AddSingleton<IVariableDataCache>(Device);
        services.AddSingleton<IVariableQueryService>(Device);
        services.AddSingleton<IVariableTypeDeterminer>(Device);
        var builder = new ContainerBuilder();
        // Populate must follow all IServiceCollection registrations, because later additions to
        // services never reach the built container.
        builder.Populate(services);
        _container = builder.Build();
        // UseDataPipline gets an ApplicationBuilder whose services come from the built container,
        // so its middleware setup resolves the same singletons the tests use.
        new ApplicationBuilder(new AutofacServiceProvider(_container)).UseDataPipline();
    }

    public InMemoryVariableDevice Device { get; }

    public T Get<T>() where T : notnull => _container.Resolve<T>();

    /// <summary>
    /// Returns an unfinished builder; a processing unit and pool still have to be chained on before
    /// it goes to Start.
    /// </summary>
    public DataSourceBuilder Source(IDataSourceConfig config) => new DataSourceBuilder(Get<DataPipelineFactory>()).WithConfig(config);

    /// <summary>
    /// 构建并启动管道
    /// </summary>
    public DataPipeline Start(DataPipelineBuilderBase builder, string type = "Test", string id = "1")
    {
        // The pipeline is built first and then handed to InitPipeline under the type/id pair,
        // which Dispose later releases through ReleaseAllPipeline.
        var pipeline = Get<DataPipelineBuilder>().BuildDataPipeline(builder);
        Get<DataPipelineService>().InitPipeline(type, id, pipeline);
        return pipeline;
    }

    /// <summary>
    /// 订阅一个主题，收到的消息放入队列
    /// </summary>
    public Inbox Listen(string topic)
    {
        var inbox = new Inbox();
        var client = Get<PubSubClient>();
        // The client is named "test:" plus the topic, so listeners on different topics get
        // distinct client names.
        client.Init("test:" + topic);
        client.AddSubscriptionTopic(topic, inbox.Add);
        return inbox;
    }

    /// <summary>
    /// 以元数据为 table 的 EmptyDemoDataPool 结束管道并启动，返回数据池宣告的收件箱
    /// </summary>
    public Inbox StartToTable(DataPoolBuilder pool, string table, string type = "Test", string? id = null)
    {
        // The subscription is made before Start, so an event the pool publishes right after
        // starting still reaches the inbox.
        var inbox = Listen("TableComplete#" + table);
        // The pool id is the table name plus "-pool", and the metadata ID is the table itself,
        // which ties the announcement to the "TableComplete#" topic heard above.
        Start(pool.WithConfig(new EmptyDemoDataPoolConfig(table + "-pool", new MetadataBasicInfo { ID = table })), type, id ?? table);
        return inbox;
    }

    /// <summary>
    /// 以 DemoDataSource 的 TestData 为输入，经一个处理单元到数据池，返回数据池宣告的数据
    /// </summary>
    public Dictionary<string, object>? Run(IDataProcessingUnitConfig unit, Dictionary<string, object> input)
    {
        // A fresh 32-hex-digit name per call gives each Run its own table and topic, so concurrent
        // or repeated runs never read each other's announcements.
        var table = Guid.NewGuid().ToString("N");
        // Next waits up to five seconds and yields null if the pool announces nothing in that
        // time.
        return StartToTable(Source(new DemoDataSourceConfig(table, 1, input)).AddProcessingUnit().WithConfig(unit).ToPool(), table).Next();
    }

    /// <summary>
    /// 直接调用处理单元处理一条消息，返回该单元的处理记录
    /// </summary>
    public static ProcessFlowInfo Handle(DataProcessingUnitBase unit, Dictionary<string, object> input)
    {
        // A record with NodeID "source" is seeded first, so the unit's record appended next has a
        // predecessor holding the input data.
        var message = new DataMessage { ProcessFlowInfos = new() { new ProcessFlowInfo { NodeID = "source", Payload = new ProcessFlowPayload { Data = input } } } };
        message.AddProcessFlowInfo(unit);
        unit.Handle(new() { message });
        // The last record is the one the tests read as the unit's own result.
        return message.ProcessFlowInfos!.Last();
    }

    /// <summary>
    /// Blocks until the write finishes; the returned result is discarded.
    /// </summary>
    public void Write(string tag, object value) => Device.WriteVariableAsync(new() { { tag, value } }, default, null, null).Wait();

    public void Dispose()
    {
        // Must run before the container is disposed, because DataPipelineService is resolved from
        // that container.
        Get<DataPipelineService>().ReleaseAllPipeline();
        _container.Dispose();
    }

    public sealed class Inbox
    {
        /// <summary>
        /// Unbounded, so events published before a test reads them are kept in arrival order.
        /// </summary>
        private readonly BlockingCollection<DataPipelineEvent> _events = new();

        /// <summary>
        /// Single throws if an event carries zero or several messages, so each announcement must
        /// hold exactly one.
        /// </summary>
        public void Add(DataPipelineEvent e) => _events.Add(e);

        /// <summary>
        /// 等待下一条消息（超时为 null）
        /// </summary>
        public DataMessage? NextMessage(double seconds = 5) => _events.TryTake(out var e, TimeSpan.FromSeconds(seconds)) ? e.DataMessages.Single() : null;

        /// <summary>
        /// 等待下一条消息的数据（超时为 null）
        /// </summary>
        public Dictionary<string, object>? Next(double seconds = 5) => NextMessage(seconds)?.GetFlowDynamicParamMap();
    }

    /// <summary>
    /// 宿主自己的数据池：Gate 放行后处理，x 为 0 时失败
    /// </summary>
    public sealed class HostPool(HostPoolConfig config) : DataPoolBase<HostPoolConfig>(config)
    {
        /// <summary>
        /// HandlerType names this class, and the constructor registers it as transient, so the
        /// pipeline can resolve a new pool for each config.
        /// </summary>
        protected override void Process(List<DataMessage> messages)
        {
            // Gate starts set, so messages go through at once; resetting it holds Process until
            // the test sets it again.
            Config.Gate.Wait();
            // Only a boxed decimal zero matches, since 0m.Equals returns false for an int 0; a
            // message without "x" throws KeyNotFoundException here.
            if (messages.Any(p => 0m.Equals(p.GetFlowDynamicParamMap()["x"])))
            {
                throw new InvalidOperationException("x = 0");
            }
        }

        public override void Configure(List<IDataPipelineParts> parentPipeline)
        {
        }
    }

    /// <summary>
    /// 宿主数据池的配置
    /// </summary>
    public class HostPoolConfig(string id, string table) : IDataPoolConfig
    {
        /// <summary>
        /// Shared by every pool built from this config; see HostPool.Process.
        /// </summary>
        public ManualResetEventSlim Gate { get; } = new(true);

        public string ID { get; set; } = id;

        public string Type => "Host";

        public Type HandlerType => typeof(HostPool);

        public string GroupName { get; set; } = "";

        public MetadataBasicInfo MetadataBasicInfo { get; set; } = new() { ID = table };

        public void Check()
        {
        }
    }

    /// <summary>
    /// 允许丢弃过期数据的宿主数据池配置
    /// </summary>
    public sealed class DiscardingHostPoolConfig(string id, string table) : HostPoolConfig(id, table), IAllowDiscard;

    /// <summary>
    /// Every category gets a logger that enqueues the formatted text into the static Logs queue;
    /// the exception reaches the queue only through the formatter's output.
    /// </summary>
    private sealed class CaptureProvider : ILoggerProvider
    {
        public ILogger CreateLogger(string categoryName) => new CaptureLogger(categoryName);

        public void Dispose()
        {
        }

        private sealed class CaptureLogger(string category) : ILogger
        {
            public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

            /// <summary>
            /// Always true; level filtering happens earlier, in the factory set up by the static
            /// constructor.
            /// </summary>
            public bool IsEnabled(LogLevel logLevel) => true;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) => Logs.Enqueue((category, formatter(state, exception)));
        }
    }
}
