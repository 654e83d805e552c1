/*
 * Keeps an in-process map from topic to handler lists, and subscribes DataPipelineEventHandler to
 * DataPipelineEvent on the event bus when constructed. Publish sends an event to the bus. The bus
 * hands it to that handler, which reads the handlers back through GetHandlers. Each handler list
 * is guarded by locking on the list itself.
 */
using System.Collections.Concurrent;
using TALDAREN.EventBus.Abstractions;
using TALDAREN.EventBus.Events;
using Microsoft.Extensions.Logging;

namespace TALDAREN.Framework.DataPipline.Services;

public class DataPipelineTopicService
{
    public IReadOnlyDictionary<string, List<SubscriptionRecvHandler>> TopicHandlerMap => _topicHandlerMap;

    public void AddHandler(string topic, SubscriptionRecvHandler handler)
    {
        // The first handler for a topic creates a new list, and later handlers are appended under
        // the list's lock. The same delegate added twice is stored twice and runs twice.
        _topicHandlerMap.AddOrUpdate(topic,
                                     (a) =>
                                     {
                                         return new List<SubscriptionRecvHandler> {handler};
                                     },
                                     (b, handlers) =>
                                     {
                                         lock (handlers)
                                         {
                                             handlers.Add(handler);
                                         }
                                         return handlers;
                                     });
    }

    public void RemoveHandler(string topic, SubscriptionRecvHandler handler)
    {
        if (_topicHandlerMap.TryGetValue(topic, out var handlers))
        {
            // An emptied list stays in the map. GetHandlers then returns an empty copy, which the
            // event handler treats as having no handlers.
            lock (handlers)
            {
                if (null != handlers && handlers.Contains(handler))
                {
                    // List.Remove removes only the first occurrence of the delegate.
                    handlers.Remove(handler);
                }
            }
        }
    }

    public void Publish(DataPipelineEvent @event)
    {
        _eventBus.Publish(@event);
    }

    public bool HasHandler(string topic, SubscriptionRecvHandler handler)
    {
        if (_topicHandlerMap.TryGetValue(topic, out var handlers))
        {
            lock (handlers)
            {
                return handlers?.Contains(handler) == true;
            }
        }

        return false;
    }

    public List<SubscriptionRecvHandler>? GetHandlers(string topic)
    {
        if (_topicHandlerMap.TryGetValue(topic, out var handlers))
        {
            lock (handlers)
            {
                return handlers.ToList(); // 返回副本，处理期间增删订阅不影响本次遍历
            }
        }

        return null;
    }

    private readonly ConcurrentDictionary<string, List<SubscriptionRecvHandler>> _topicHandlerMap = new();

    private readonly IEventBus _eventBus;

    public DataPipelineTopicService(IEventBus eventBus)
    {
        _eventBus = eventBus;

        // Every instance of this service subscribes the handler again on the bus it is given.
        _eventBus.Subscribe<DataPipelineEvent, DataPipelineEventHandler>();
    }
}
