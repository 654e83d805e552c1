/*
 * Publishes a fixed test message from a background helper. The constructor hands ThreadFunc and
 * the configured interval to BackgroundThreadHelper, and Start and Stop pass straight through to
 * it. Each ThreadFunc call builds a DataMessage that carries Config.TestData as this source's step
 * payload, then publishes it.
 */
using TALDAREN.Framework.DataPipline.Abstractions;
using TALDAREN.Framework.DataPipline.Models;
using Microsoft.Extensions.Logging;
using WELDEREX.Threading;

namespace TALDAREN.Framework.DataPipline.DataSourceImpl
{
    public class DemoDataSource : DataSourceBase<DemoDataSourceConfig>, IRunningControl
    {
        private readonly BackgroundThreadHelper _thread;

        private readonly ILogger _logger;

        public override void Configure(List<IDataPipelineParts> parentPipeline)
        {
        }

        public DemoDataSource(DemoDataSourceConfig config, PubSubClient pubSubClient) : base(config, pubSubClient)
        {
            // InvokeInterval is read as whole seconds.
            _thread = new BackgroundThreadHelper(TimeSpan.FromSeconds(config.InvokeInterval), ThreadFunc);
            _logger = ApplicationLogging.CreateLogger(GetType().FullName);
        }

        private void ThreadFunc()
        {
            DataMessage dataMessage = new DataMessage(Config);
            // The step must be added before it is updated, since UpdateProcessFlowInfo does
            // nothing for an ID not yet recorded.
            dataMessage.AddProcessFlowInfo(this);
            dataMessage.UpdateProcessFlowInfo(this, new ProcessFlowPayload
            {
                Data = Config.TestData
            });
            // The guard skips the JSON serialization when trace logging is off.
            if (_logger.IsEnabled(LogLevel.Trace))
            {
                _logger.LogTrace("【" + ID + "】Invoked," + JsonHelper.ToJsonString(dataMessage));
            }
            PublishDataMessage(dataMessage);
        }

        public void Start()
        {
            _thread.Start();
        }

        public void Stop()
        {
            _thread.Stop();
        }
    }
}
