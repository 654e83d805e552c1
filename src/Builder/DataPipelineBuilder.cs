/*
 * Turns the last builder of a chain into a runnable DataPipeline. Each pipeline gets its own
 * Autofac child lifetime scope, and every part is resolved in that scope.
 */
using Autofac;
using System;

namespace TALDAREN.Framework.DataPipline.Builder
{
    public class DataPipelineBuilder
    {
        private readonly ILifetimeScope _rootScope;

        public DataPipelineBuilder(ILifetimeScope rootScope)
        {
            _rootScope = rootScope ?? throw new ArgumentNullException(nameof(rootScope));
        }

        public DataPipeline BuildDataPipeline(DataPipelineBuilderBase builder)
        {
            var dataPipelineScope = _rootScope.BeginLifetimeScope();

            try
            {
                return new DataPipeline(builder.Build(dataPipelineScope), dataPipelineScope);
            }
            catch
            {
                // On failure no DataPipeline has taken the scope, so it is disposed here before
                // the exception is rethrown.
                dataPipelineScope.Dispose();
                throw;
            }
        }
    }
}
