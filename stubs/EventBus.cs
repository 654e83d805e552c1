// 替身（stand-in）：代替厂商的事件总线 TALDAREN.EventBus，仅含本库调用的成员，按本库的调用方式编写。
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using TALDAREN.EventBus.Abstractions;
using TALDAREN.EventBus.Events;

namespace TALDAREN.EventBus.Events
{
    /// <summary>
    /// 集成事件
    /// </summary>
    public record IntegrationEvent;
}

namespace TALDAREN.EventBus.Abstractions
{
    /// <summary>
    /// 事件总线
    /// </summary>
    public interface IEventBus
    {
        /// <summary>
        /// 发布事件
        /// </summary>
        void Publish(IntegrationEvent @event);

        /// <summary>
        /// 订阅事件，发布时由容器解析处理器
        /// </summary>
        void Subscribe<T, TH>() where T : IntegrationEvent where TH : IIntegrationEventHandlerSync<T>;
    }

    /// <summary>
    /// 事件处理器（同步与异步）
    /// </summary>
    public interface IIntegrationEventHandlerSync<in TIntegrationEvent> where TIntegrationEvent : IntegrationEvent
    {
        Task Handle(TIntegrationEvent @event);

        void HandleSync(TIntegrationEvent @event);
    }
}

namespace TALDAREN.EventBus
{
    /// <summary>
    /// 进程内事件总线：发布时从宿主容器解析已订阅的处理器并同步调用
    /// </summary>
    public class InMemoryEventBus : IEventBus
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly ConcurrentDictionary<(Type, Type), Action<IntegrationEvent>> _subscriptions = new();

        public InMemoryEventBus(IServiceProvider serviceProvider) => _serviceProvider = serviceProvider;

        public void Publish(IntegrationEvent @event)
        {
            foreach (var subscription in _subscriptions.Where(p => p.Key.Item1.IsInstanceOfType(@event)))
            {
                subscription.Value(@event);
            }
        }

        public void Subscribe<T, TH>() where T : IntegrationEvent where TH : IIntegrationEventHandlerSync<T>
        {
            _subscriptions.TryAdd((typeof(T), typeof(TH)), e => _serviceProvider.GetRequiredService<TH>().HandleSync((T)e));
        }
    }
}
