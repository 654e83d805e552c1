/*
 * Registers the pipeline's types with dependency injection and forces the pipeline service to be
 * built when the app starts. AddDataPipline must run on the service collection before
 * UseDataPipline, otherwise GetRequiredService throws.
 */
using TALDAREN.Framework.DataPipline.Builder;
using TALDAREN.Framework.DataPipline.DataPoolImpl;
using TALDAREN.Framework.DataPipline.DataProcessingUnitImpl;
using TALDAREN.Framework.DataPipline.DataSourceImpl;
using TALDAREN.Framework.DataPipline.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace TALDAREN.Framework.DataPipline.Extensions
{
    public static class ServiceExtensions
    {
        public static IServiceCollection AddDataPipline(this IServiceCollection services)
        {
            // A singleton is one shared instance per container, so every part that resolves
            // DynamicExpressResultLastValueShareCache or a pipeline service gets the same object.
            services.AddSingleton<DataPipelineBuilder>();
            services.AddSingleton<DataPipelineFactory>();
            services.AddSingleton<DataPipelineService>();
            services.AddSingleton<DataPipelineTopicService>();
            services.AddSingleton<DataPipelineEventHandler>();
            // Transient registrations create a new instance on every resolution, so two parts of
            // the same type never share one object through the container.
            services.AddTransient<PubSubClient>();
            services.AddTransient<DemoDataSource>();
            services.AddTransient<SIOTListeningDataSource>();
            services.AddTransient<SIOTListeningLiteDataSource>();
            services.AddTransient<SIOTPollingDataSource>();
            services.AddTransient<DemoUnit>();
            services.AddTransient<ChangeEdgeJudgmentUnit>();
            services.AddTransient<EnvironmentUnit>();
            services.AddTransient<FormulaCalculationUnit>();
            services.AddTransient<LogicalJudgmentUnit>();
            services.AddTransient<DemoDataPool>();
            services.AddTransient<EmptyDemoDataPool>();
            services.AddTransient<SIOTExtractionDataProcessingUnit>();
            services.AddTransient<SIOTWriteDataProcessingUnit>();
            services.AddTransient<JsonParseProcessingUnit>();
            services.AddTransient<XMLParseProcessingUnit>();
            services.AddSingleton<DynamicExpressResultLastValueShareCache>();
            services.AddSingleton<ProcessingMethodDescriptionService>();
            return services;
        }

        public static IApplicationBuilder UseDataPipline(this IApplicationBuilder builder)
        {
            // Resolving the singleton here builds it at startup instead of on first use; the
            // result is discarded because the container keeps it.
            builder.ApplicationServices.GetRequiredService<DataPipelineService>();
            return builder;
        }
    }
}
