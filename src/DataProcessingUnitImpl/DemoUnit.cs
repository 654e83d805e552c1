/*
 * Test unit that attaches the configured test data as the payload of every message without
 * breaking the flow; it needs no pipeline configuration.
 */
using TALDAREN.Framework.DataPipline.Abstractions;
using TALDAREN.Framework.DataPipline.Models;
using System.Collections.Generic;

namespace TALDAREN.Framework.DataPipline.DataProcessingUnitImpl
{
    public class DemoUnit : DataProcessingUnitBase<DemoUnitConfig>
    {
        protected override void Process(List<DataMessage> messages)
        {
            messages.ForEach(p => p.UpdateProcessFlowInfo(this, new ProcessFlowPayload { Data = Config.TestData},false));
        }

        public override void Configure(List<IDataPipelineParts> parentPipeline)
        {
           
        }

        public DemoUnit(DemoUnitConfig config) : base(config)
        {
        }
    }
}
