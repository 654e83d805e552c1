/*
 * Adds a processing unit stage to a fluent chain. WithConfig must run before Build, because Build
 * calls Check on the config. Build then builds the parent chain and appends the new unit after
 * configuring it with the upstream parts. AddProcessingUnit and ToPool return new builders that
 * point back to this one, so Build is called on the last builder returned.
 */
using Autofac;
using TALDAREN.Framework.DataPipline.Abstractions;
using System;
using System.Collections.Generic;

namespace TALDAREN.Framework.DataPipline.Builder
{
    public class DataProcessingUnitBuilder : DataPipelineBuilderBase
    {
        private readonly DataPipelineFactory _dataPipelineFactory;

        public IDataProcessingUnitConfig Config { get; private set; }

        public DataProcessingUnitBuilder(DataPipelineFactory dataPipelineFactory, DataPipelineBuilderBase parent = null) : base(parent)
        {
            _dataPipelineFactory = dataPipelineFactory;
        }

        public override List<IDataPipelineParts> Build(ILifetimeScope scope)
        {
            Config.Check();

            // Parent is used without a null check. AddProcessingUnit on a source or unit builder
            // always passes itself as the parent.
            var parts = Parent.Build(scope);

            var unit = _dataPipelineFactory.CreateDataProcessingUnit(Config, scope);
            unit.Configure(parts);
            parts.Add(unit);
            return parts;
        }

        /// <summary>
        /// 设置配置
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentNullException"></exception>
        public DataProcessingUnitBuilder WithConfig(IDataProcessingUnitConfig config)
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
            // A fresh builder that shares the same factory and has this builder as its Parent.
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
