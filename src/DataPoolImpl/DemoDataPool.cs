/*
 * A pool that only logs each batch at Information level, with the pool ID and the messages as
 * JSON. Its Configure does nothing with the upstream parts.
 */
using Microsoft.Extensions.Logging;
using WELDEREX.Threading;
using System.Collections.Generic;
using TALDAREN.Framework.DataPipline.Abstractions;
using TALDAREN.Framework.DataPipline.Models;

namespace TALDAREN.Framework.DataPipline.DataPoolImpl
{
    public class DemoDataPool : DataPoolBase<DemoDataPoolConfig>
    {
        private readonly ILogger _logger;

        protected override void Process(List<DataMessage> messages)
        {
            _logger.LogInformation("【" + ID + "】Invoked," + JsonHelper.ToJsonString(messages));
        }

        public override void Configure(List<IDataPipelineParts> parentPipeline)
        {
        }

        public DemoDataPool(DemoDataPoolConfig config) : base(config)
        {
            _logger = ApplicationLogging.CreateLogger(GetType().FullName);
        }
    }
}
