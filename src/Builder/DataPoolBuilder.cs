/*
 * Appends a data pool to a builder chain. Build checks the config and builds every upstream part
 * first. It then creates the pool through the factory, configures it with that upstream list and
 * adds it last.
 */
using Autofac;
using TALDAREN.Framework.DataPipline.Abstractions;
using System;
using System.Collections.Generic;

namespace TALDAREN.Framework.DataPipline.Builder
{
    public class DataPoolBuilder : DataPipelineBuilderBase
    {
        private readonly DataPipelineFactory _dataPipelineFactory;

        public IDataPoolConfig Config { get; private set; }
    
        public DataPoolBuilder(DataPipelineFactory dataPipelineFactory,DataPipelineBuilderBase parent = null) : base(parent)
        {
            _dataPipelineFactory = dataPipelineFactory;
        }

        public override List<IDataPipelineParts> Build(ILifetimeScope scope)
        {
            Config.Check();

            var parts = Parent.Build(scope);

            var pool = _dataPipelineFactory.CreateDataPool(Config,scope);
            // Configure sees only the parts before the pool. For example, after a source and one
            // unit it receives [source, unit], and the list returned is [source, unit, pool].
            pool.Configure(parts);
            parts.Add(pool);
            return parts;
        }

        public DataPoolBuilder WithConfig(IDataPoolConfig config)
        {
            Config = config ?? throw new ArgumentNullException(nameof(config));
            return this;
        }
    }
}
