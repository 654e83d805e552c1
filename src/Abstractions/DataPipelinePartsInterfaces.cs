using TALDAREN.Framework.DataPipline.Const;
using TALDAREN.Framework.DataPipline.Models.Metadata;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TALDAREN.Framework.DataPipline.Abstractions
{
    /// <summary>
    /// 数据流管道的组成部分(数据池、数据处理单元)
    /// </summary>
    public interface IDataPipelineParts
    {
        /// <summary>
        /// ID
        /// </summary>
        string ID { get; }
        /// <summary>
        /// 节点类型，如：数据池、数据处理单元
        /// </summary>
        NodeType NodeType { get; }

        /// <summary>
        /// 配置一个管道,并传入当前父级管道组件
        /// </summary>
        /// <param name="parentPipeline"></param>
        void Configure(List<IDataPipelineParts> parentPipeline);
    }

    /// <summary>
    /// 包装另一个管道组件的装饰器，通过Inner返回被包装的组件
    /// </summary>
    public interface IPipelinePartsDecorator
    {
        /// <summary>
        /// Returns the wrapped component. Both transport decorators get it with an `as` cast, so it
        /// is null when the wrapped part does not implement the generic IDataPipelineParts
        /// interface. Callers must allow for null.
        /// </summary>
        IDataPipelineParts<IDataPipelinePartsConfig> Inner { get; }

        /// <summary>
        /// In both decorators this reads and writes the Tag of their LimitQueueThreadPool. Setting
        /// it relabels that queue rather than storing a separate value.
        /// </summary>
        string Tag { get; set; }
    }

    /// <summary>
    /// 数据管道的组成部分(数据池、数据处理单元)
    /// </summary>
    /// <typeparam name="T">模块的配置器</typeparam>
    public interface IDataPipelineParts<out T> : IDataPipelineParts where T : IDataPipelinePartsConfig
    {
        /// <summary>
        /// 配置器
        /// </summary>
        public T Config { get; }
    }

    /// <summary>
    /// 数据管道的组成部分(数据池、数据处理单元)配置器
    /// </summary>
    public interface IDataPipelinePartsConfig
    {
        /// <summary>
        /// ID
        /// </summary>
        string ID { get; set; }

        /// <summary>
        /// (处理模块或者数据池)的数据类型
        /// </summary>
        string Type { get; }

        /// <summary>
        /// 只读的配置内容，应该规定如何创建处理模块\数据池。传入配置器，使用该属性创建处理模块或者数据池的实例
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        [System.Text.Json.Serialization.JsonIgnoreAttribute]
        Type HandlerType { get; }

        /// <summary>
        /// 检查此配置器是否有效
        /// </summary>
        void Check();
    }

    /// <summary>
    /// 数据源的配置器
    /// </summary>
    public interface IDataSourceConfig : IDataPipelinePartsConfig
    {
    }

    /// <summary>
    /// 允许丢弃过期数据的组件配置（等待队列只保留最新1条）
    /// </summary>
    public interface IAllowDiscard
    {
    }

    /// <summary>
    /// 数据处理模块所包含的数据池
    /// </summary>
    public interface IDataPoolConfig :IDataPipelinePartsConfig
    {
        /// <summary>
        /// 数据流管道的组ID
        /// </summary>
        string GroupName { get; set; }

        /// <summary>
        /// 数据源的元数据
        /// </summary>
        MetadataBasicInfo MetadataBasicInfo { get; set; }
    }

    /// <summary>   
    /// 数据处理单元的配置器
    /// </summary>
    public interface IDataProcessingUnitConfig :IDataPipelinePartsConfig
    {
        /// <summary>
        /// 数据流管道的组ID
        /// </summary>
        string GroupName { get; set; }
    }

    /// <summary>
    /// 带有等待队列的组件
    /// </summary>
    public interface IQueueCacheable
    {
        /// <summary>
        /// 数据处理模块等待的队列长度
        /// </summary>
        public int CurrentQueueLength { get; } 
    }

    /// <summary>
    /// 控制数据处理单元开始于关闭的接口
    /// </summary>
    public interface IRunningControl
    {
        /// <summary>
        /// 开始
        /// </summary>
        void Start();
        /// <summary>
        /// 结束
        /// </summary>
        void Stop();
    }
}
