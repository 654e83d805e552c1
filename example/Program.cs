/*
 * Builds a web host on Autofac and registers the data pipeline services, an in-process event bus
 * and one in-memory device under three variable interfaces. It then builds one pipeline: a source
 * listening to Temp, three processing units (a formula, a logical judgment and a write to the
 * Alarm tag) and a pool that holds the resulting table. Each numeric command-line argument is
 * written to Temp with a pause between writes so the pipeline can react to it. At the end the
 * program prints Alarm, releases the pipelines and disposes the host.
 */
using Autofac.Extensions.DependencyInjection;
using TALDAREN.EventBus;
using TALDAREN.EventBus.Abstractions;
using TALDAREN.Framework.DataPipline.Builder;
using TALDAREN.Framework.DataPipline.DataPoolImpl;
using TALDAREN.Framework.DataPipline.DataProcessingUnitImpl;
using TALDAREN.Framework.DataPipline.DataSourceImpl;
using TALDAREN.Framework.DataPipline.Extensions;
using TALDAREN.Framework.DataPipline.Models;
using TALDAREN.Framework.DataPipline.Models.Metadata;
using TALDAREN.Framework.DataPipline.Services;
using TALDAREN.Unit;
using TALDAREN.Unit.RuntimeValue.Abstractions;
using TALDAREN.Unit.Variable.Abstractions;
using WELDEREX.Threading;

// 宿主：Autofac 容器、事件总线与设备（stubs/ 中的替身）
var builder = WebApplication.CreateBuilder(args);
builder.Host.UseServiceProviderFactory(new AutofacServiceProviderFactory());
// 启动时 Temp 尚无值，数据源首次计算条件的警告不显示
builder.Logging.AddFilter("TALDAREN.Framework.DataPipline.DataSourceImpl", LogLevel.Error);
var device = new InMemoryVariableDevice("Temp", "Alarm");
builder.Services.AddDataPipline();
builder.Services.AddSingleton<IEventBus, InMemoryEventBus>();
// One device object backs all three interfaces. Values written through IVariableTypeDeterminer are
// the ones GetEntity reads back, and they raise TagChanged on that same instance.
builder.Services.AddSingleton<IVariableDataCache>(device);
builder.Services.AddSingleton<IVariableQueryService>(device);
builder.Services.AddSingleton<IVariableTypeDeterminer>(device);
var app = builder.Build();
// Hands the host's logger factory to the static ApplicationLogging, so loggers obtained from it
// after this line write to the host's logging. This can only happen after Build, because the
// host's ILoggerFactory exists only from then on.
ApplicationLogging.LoggerFactory = app.Services.GetRequiredService<ILoggerFactory>();
app.UseDataPipline();

// 温度变为高于50时：计算华氏温度，判断是否超温，写入 Alarm，交给数据池
var metadata = new SIOTMetadataInfo { ID = "温度表", MetadataFieldInfos = new() { new SIOTMetadataFieldInfo { Name = "温度", VariableName = "Temp" } } };
var pipeline = app.Services.GetRequiredService<DataPipelineBuilder>().BuildDataPipeline(
    new DataSourceBuilder(app.Services.GetRequiredService<DataPipelineFactory>())
        .WithConfig(new SIOTListeningDataSourceConfig("温度监听", metadata, "Temp > 50", ConditionDetail.变真, null, TimeUnit.Unknow, true, false))
        .AddProcessingUnit().WithConfig(new FormulaCalculationUnitConfig("华氏换算", "温度 * 1.8 + 32", "华氏温度"))
        .AddProcessingUnit().WithConfig(new LogicalJudgmentUnitConifg("超温判断", "华氏温度 > 170", "超温", true))
        .AddProcessingUnit().WithConfig(new SIOTWriteDataProcessingUnitConfig("报警写入", new() { { "Alarm", "超温" } }))
        .ToPool().WithConfig(new DemoDataPoolConfig("数据池", metadata)));
var pipelines = app.Services.GetRequiredService<DataPipelineService>();
// The pipeline is stored under the key "Example_1". A later InitPipeline with the same type and id
// replaces the running pipeline.
pipelines.InitPipeline("Example", "1", pipeline);

foreach (var arg in args)
{
    if (!decimal.TryParse(arg, out var temp))
    {
        Console.WriteLine($"跳过非数字的温度：{arg}");
        continue;
    }
    // The pause lets each value pass through the pipeline's queued parts before the next write,
    // and before Alarm is read.
    await device.WriteVariableAsync(new() { { "Temp", temp } }, default, null, null);
    await Task.Delay(500);
}

// If no value ever reaches the write unit, Alarm was never written. The device then still holds
// null for it, and the line prints an empty value.
Console.WriteLine($"Alarm = {device.GetEntity("Alarm")?.Value}");
// Releasing the pipelines before DisposeAsync stops them while the container that built them is
// still alive.
pipelines.ReleaseAllPipeline();
await app.DisposeAsync();
