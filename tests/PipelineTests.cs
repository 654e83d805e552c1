using TALDAREN.Framework.DataPipline.DataPoolImpl;
using TALDAREN.Framework.DataPipline.DataProcessingUnitImpl;
using TALDAREN.Framework.DataPipline.DataSourceImpl;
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
}
