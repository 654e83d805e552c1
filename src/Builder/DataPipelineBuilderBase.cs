/*
 * Base of the fluent builders. Each builder links to the one before it through Parent, and Build
 * turns the chain into an ordered list of parts.
 */
using Autofac;
using TALDAREN.Framework.DataPipline.Abstractions;
using System.Collections.Generic;

namespace TALDAREN.Framework.DataPipline.Builder
{
    public abstract class DataPipelineBuilderBase
    {
        public DataPipelineBuilderBase(DataPipelineBuilderBase parent)
        {
            Parent = parent;
        }

        public DataPipelineBuilderBase Parent { get;private set; }

        public abstract List<IDataPipelineParts> Build(ILifetimeScope scope);

    }
}
