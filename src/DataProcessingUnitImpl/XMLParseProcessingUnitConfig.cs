/*
 * Configuration for XMLParseProcessingUnit. InputDataKey names the entry in each message's flow
 * parameter map that holds the XML string, and HandlerType tells the factory which class to
 * resolve. Check performs no validation, so a null or absent key only shows up as warnings while
 * messages are processed.
 */
using TALDAREN.Framework.DataPipline.Abstractions;
using System;

namespace TALDAREN.Framework.DataPipline.DataProcessingUnitImpl
{
    public class XMLParseProcessingUnitConfig : IDataProcessingUnitConfig
    {
        public XMLParseProcessingUnitConfig(string id, string inputDataKey)
        {
            ID = id;
            InputDataKey = inputDataKey;
        }

        /// <summary>
        /// 标识
        /// </summary>
        public string ID { get; set; }

        /// <summary>
        /// 单元类型
        /// </summary>
        public string Type => "XMLParse";

        /// <summary>
        /// 分组名称
        /// </summary>
        public string GroupName { get; set; }

        /// <summary>
        /// 配置要执行此配置的实例,类型需为IDataPipelinePartsConfigHandler可解析
        /// </summary>
        public Type HandlerType => typeof(XMLParseProcessingUnit);

        public void Check()
        {

        }

        /// <summary>
        ///输入值字段Key 名称
        /// </summary>
        public string InputDataKey { get; set; }
    }
}
