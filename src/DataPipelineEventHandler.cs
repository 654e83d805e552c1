/*
 * Delivers a received DataPipelineEvent to every handler that DataPipelineTopicService holds for
 * the event's topic. Handle runs the handlers in parallel, while HandleSync runs them one after
 * another in list order. Both methods work on a copy of the handler list, and both return without
 * doing anything when the topic has no handlers.
 */
using Microsoft.Extensions.Logging;
using TALDAREN.EventBus.Abstractions;
using WELDEREX.Threading;
using TALDAREN.Framework.DataPipline.Services;

namespace TALDAREN.Framework.DataPipline;

public class DataPipelineEventHandler : IIntegrationEventHandlerSync<DataPipelineEvent>
{
    private readonly DataPipelineTopicService _topicService;
    private readonly ILogger               _logger = ApplicationLogging.CreateLogger<DataPipelineEventHandler>();

    public DataPipelineEventHandler(DataPipelineTopicService topicService) => _topicService = topicService;

    /// <inheritdoc />
    public Task Handle(DataPipelineEvent @event)
    {
        // Returns null for a topic that was never registered, or an empty copy once every handler
        // for it has been removed.
        var handlers = _topicService.GetHandlers(@event.Topic);

        if (null == handlers || handlers.Count == 0)
        {
            return Task.CompletedTask;
        }

        try
        {
            // Parallel.ForEach blocks until the loop ends, so the Task returned below is already
            // completed. If a handler throws, handlers not yet started may not run, and the
            // failures arrive together as a single AggregateException.
            Parallel.ForEach(handlers, handler =>
                                       {
                                           handler(@event);
                                       });
        }
        catch (Exception ex)
        {
            // Logs one warning for the whole aggregate rather than one warning for each failing
            // handler.
            _logger.LogWarning(ex, ex.Message);
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public void HandleSync(DataPipelineEvent @event)
    {
        var handlers = _topicService.GetHandlers(@event.Topic);

        if (null == handlers || handlers.Count == 0)
        {
            return;
        }

        // Each handler has its own try block, so one failure is logged and the remaining handlers
        // still run.
        handlers.ForEach(p =>
                         {
                             try
                             {
                                 p(@event);
                             }
                             catch (Exception ex)
                             {
                                 _logger.LogWarning(ex, ex.Message);
                             }
                         });
    }
}
