/*
 * Resolves pipeline parts from an Autofac scope by each config's HandlerType. The config is passed
 * as a named parameter "config", so the handler's constructor parameter must carry exactly that
 * name.
 */
using Autofac;
using TALDAREN.Framework.DataPipline.Abstractions;
using TALDAREN.Framework.DataPipline.DataProcessingUnitImpl;
using TALDAREN.Framework.DataPipline.DataPoolImpl;

namespace TALDAREN.Framework.DataPipline.Builder
{
    public class DataPipelineFactory
    {
        public IDataPipelineParts CreateDataSource(IDataSourceConfig config, ILifetimeScope scope)
        {
            var param = new NamedParameter("config", config);
            var datasource = scope.Resolve(config.HandlerType, param);
            // Data sources are returned as resolved, with no transport wrapper around them.
            return (IDataPipelineParts)datasource;
        }

        public IDataPipelineParts CreateDataProcessingUnit(IDataProcessingUnitConfig config, ILifetimeScope scope)
        {
            var param = new NamedParameter("config", config);
            // The cast throws if HandlerType does not derive from DataProcessingUnitBase. The unit
            // is then wrapped in DataProcessingUnitTransportDecorator with a PubSubClient resolved
            // from the same scope.
            var unit = (DataProcessingUnitBase)scope.Resolve(config.HandlerType, param);
            var pubsubClient = scope.Resolve<PubSubClient>();
            return new DataProcessingUnitTransportDecorator(unit, pubsubClient);
        }

        public IDataPipelineParts CreateDataPool(IDataPoolConfig config, ILifetimeScope scope)
        {
            var param = new NamedParameter("config", config);
            var dataPool = (DataPoolBase)scope.Resolve(config.HandlerType, param);
            var pubsubClient = scope.Resolve<PubSubClient>();
            return new DataPoolTransportDecorator(dataPool, pubsubClient);
        }
    }
}
