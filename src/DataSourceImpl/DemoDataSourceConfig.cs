/*
 * Settings for the demo source: an ID, an invoke interval in seconds and a test data map, while
 * Type and HandlerType tie the config to DemoDataSource.
 */
using TALDAREN.Framework.DataPipline.Abstractions;
using System;
using System.Collections.Generic;

namespace TALDAREN.Framework.DataPipline.DataSourceImpl
{
    public class DemoDataSourceConfig : IDataSourceConfig, IDataPipelinePartsConfig
    {
        public string? ID { get; set; }

        public int InvokeInterval { get; set; }

        public Dictionary<string, object>? TestData { get; set; }

        public string Type => "Demo";

        public Type HandlerType => typeof(DemoDataSource);

        public DemoDataSourceConfig(string id, int invokeInterval, Dictionary<string, object> testData)
        {
            ID = id;
            InvokeInterval = invokeInterval;
            // A null map becomes empty, since DataMessage.GetFlowDynamicParamMap enumerates
            // payload Data without a null check.
            TestData = testData ?? new Dictionary<string, object>();
        }

        public void Check()
        {
        }
    }
}
