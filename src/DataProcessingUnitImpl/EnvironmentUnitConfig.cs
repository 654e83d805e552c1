/*
 * Configuration for EnvironmentUnit: it carries only an ID and group name, reports type
 * "Environment", and its Check performs no validation.
 */
using TALDAREN.Framework.DataPipline.Abstractions;
using System;

namespace TALDAREN.Framework.DataPipline.DataProcessingUnitImpl
{
    /// <summary>
    /// 环境参数配置
    /// </summary>
    public class EnvironmentUnitConfig : IDataProcessingUnitConfig
    {
        public EnvironmentUnitConfig(string id)
        {
            this.ID = id;
        }
        public string ID { get; set; }
        public string Type => "Environment";
        public string GroupName { get; set; }

        /// <summary>
        /// Points the pipeline at EnvironmentUnit as the handler for this config.
        /// </summary>
        public Type HandlerType => typeof(EnvironmentUnit);

        public void Check()
        {
        }
    }
}
