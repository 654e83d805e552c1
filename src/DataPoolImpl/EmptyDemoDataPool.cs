/*
 * A pool whose Process and Configure do nothing. Wrapped by the transport decorator, it still
 * receives batches and republishes them when its config has MetadataBasicInfo.
 */
using TALDAREN.Framework.DataPipline.Abstractions;
using TALDAREN.Framework.DataPipline.Models;
using System.Collections.Generic;

namespace TALDAREN.Framework.DataPipline.DataPoolImpl
{
    public class EmptyDemoDataPool : DataPoolBase<EmptyDemoDataPoolConfig>
    {
        protected override void Process(List<DataMessage> messages)
        {
        }

        public override void Configure(List<IDataPipelineParts> parentPipeline)
        {
        }

        public EmptyDemoDataPool(EmptyDemoDataPoolConfig config) : base(config)
        {
        }
    }
}
