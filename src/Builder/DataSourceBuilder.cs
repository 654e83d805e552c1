/*
 * Starts a fluent pipeline definition with a data source. Build checks the config and builds any
 * parent chain. It then resolves the source through the factory, configures it with the parts
 * before it and appends it. AddProcessingUnit and ToPool extend the chain with new builders that
 * hold this one as Parent.
 */
using Autofac;
using TALDAREN.Framework.DataPipline.Abstractions;
using System;
using System.Collections.Generic;

namespace TALDAREN.Framework.DataPipline.Builder
{
    /// <summary>
    /// 数据源构建器
    /// </summary>
    public class DataSourceBuilder : DataPipelineBuilderBase
    {
        private readonly DataPipelineFactory _dataPipelineFactory;

        public IDataSourceConfig Config { get; private set; }
       

        /// <summary>
        /// 构建数据源
        /// </summary>
        /// <param name="dataPipelineFactory"></param>
        /// <param name="parent">父级构建器</param>
        public DataSourceBuilder(DataPipelineFactory dataPipelineFactory,DataPipelineBuilderBase parent = null) : base(parent)
        {
            _dataPipelineFactory = dataPipelineFactory;
        }

        public override List<IDataPipelineParts> Build(ILifetimeScope scope)
        {
            Config.Check();

            // With no Parent the source becomes the first part: Configure receives an empty list
            // and the result is [source].
            var parts = new List<IDataPipelineParts>();
            if (Parent != null)
                parts = Parent.Build(scope);

            var datasource = _dataPipelineFactory.CreateDataSource(Config, scope);
            // Runs before the source is added, so the source never sees itself among its upstream
            // parts.
            datasource.Configure(parts);
            parts.Add(datasource);
            return parts;
        }

        /// <summary>
        /// 设置配置
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        public DataSourceBuilder WithConfig(IDataSourceConfig config)
        {
            Config = config ?? throw new ArgumentNullException(nameof(config));
            return this;
        }

        /// <summary>
        /// 添加数据处理单元
        /// </summary>
        /// <returns></returns>
        public DataProcessingUnitBuilder AddProcessingUnit()
        {
            // Each call creates a separate child builder. Calling it twice on one source gives two
            // chains, and each one builds its own instance of this source.
            return new DataProcessingUnitBuilder(_dataPipelineFactory, this);
        }

        /// <summary>
        /// 转为数据池
        /// </summary>
        /// <returns></returns>
        public DataPoolBuilder ToPool()
        {
            return new DataPoolBuilder(_dataPipelineFactory, this);
        }
    }
}
