/*
 * Configuration for JsonParseProcessingUnit. It names the flow variable that holds the JSON text
 * and reports type "JsonParse".
 */
namespace TALDAREN.Framework.DataPipline.DataProcessingUnitImpl
{
    using TALDAREN.Framework.DataPipline.Abstractions;
    using System;
    /// <summary>
    /// Json解析单元配置
    /// </summary>
    public class JsonParseProcessingUnitConfig : IDataProcessingUnitConfig
    {
        public JsonParseProcessingUnitConfig(string id, string inputDataKey)
        {
            ID = id;
            // The message's flow map must hold a string under this key for the unit to parse
            // anything.
            InputDataKey = inputDataKey;
        }
        /// <summary>
        /// 单元的ID
        /// </summary>
        public string ID { get; set; }
        /// <summary>
        /// 单元的类型
        /// </summary>
        public string Type => "JsonParse";
        /// <summary>
        /// 单元的分组名称
        /// </summary>
        public string GroupName { get; set; }

        /// <summary>
        /// Points the pipeline at JsonParseProcessingUnit as the handler for this config.
        /// </summary>
        public Type HandlerType => typeof(JsonParseProcessingUnit);

        /// <summary>
        /// No validation is performed, so an empty key only shows up as a warning at run time.
        /// </summary>
        public void Check()
        {
        }

        /// <summary>
        /// 输入Json值得key
        /// </summary>
        public string InputDataKey { get; set; }
    }
}
