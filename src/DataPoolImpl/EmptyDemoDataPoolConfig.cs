/*
 * Configuration for EmptyDemoDataPool, with type "Empty". HandlerType names the class the factory
 * resolves, and Check performs no validation. The transport decorator passes GroupName to its
 * pub/sub client, and MetadataBasicInfo may stay null.
 */
using TALDAREN.Framework.DataPipline.Abstractions;
using TALDAREN.Framework.DataPipline.Models.Metadata;
using System;

namespace TALDAREN.Framework.DataPipline.DataPoolImpl
{
    public class EmptyDemoDataPoolConfig : IDataPoolConfig
    {
        public EmptyDemoDataPoolConfig(string id, MetadataBasicInfo metadataInfo = null)
        {
            ID = id;
            MetadataBasicInfo = metadataInfo;
        }

        /// <summary>
        /// 标识
        /// </summary>
        public string ID { get; set; }
        /// <summary>
        /// 单元类型
        /// </summary>
        public string Type => "Empty";

        /// <summary>
        /// 分组名称
        /// </summary>
        public string GroupName { get; set; }

        /// <summary>
        /// 信号版本信息
        /// </summary>
        public MetadataBasicInfo MetadataBasicInfo { get; set; }//可空

        /// <summary>
        /// 配置要执行此配置的实例,类型需为IDataPipelinePartsConfigHandler可解析
        /// </summary>
        public Type HandlerType => typeof(EmptyDemoDataPool);

        public void Check()
        {
        }
    }
}
