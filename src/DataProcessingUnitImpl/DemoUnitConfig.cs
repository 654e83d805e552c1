/*
 * Settings for the test unit; its type name is the handler class name minus the trailing "Unit".
 */
using TALDAREN.Framework.DataPipline.Abstractions;
using System;
using System.Collections.Generic;

namespace TALDAREN.Framework.DataPipline.DataProcessingUnitImpl
{
    public class DemoUnitConfig : IDataProcessingUnitConfig
    {
        public string ID { get; set; }
        public string Type => nameof(DemoUnit)[..^4];
        public string GroupName { get; set; }
        public Type HandlerType => typeof(DemoUnit);

        public void Check()
        {
        }

        /// <summary>
        /// 测试用数据
        /// </summary>
        public Dictionary<string, object> TestData { get; set; }

        public DemoUnitConfig(string id,Dictionary<string,object> testData)
        {
            ID = id;
            // A null argument becomes an empty dictionary, so the unit always has a payload to
            // attach.
            TestData = testData ?? new Dictionary<string, object>();
        }
    }
}
