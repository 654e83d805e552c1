/*
 * Serves as a pipeline part's link to the shared DataPipelineTopicService, registering handlers
 * for topics and publishing events. Init must set the name before use. The client keeps one
 * handler per topic of its own, so it can unsubscribe that exact delegate later and refuse to
 * publish to a topic it listens on. Output topics are built from the steps a message passed
 * through that neither broke nor failed, ordered by StepIndex, as "DataFlow#[NodeType:NodeID]_…".
 * Input topics use the same format over a parent part list, so the two strings are equal when
 * those steps match those parts in order.
 */
using TALDAREN.EventBus.Abstractions;
using TALDAREN.EventBus.Events;
using Microsoft.Extensions.Logging;
using TALDAREN.Framework.DataPipline.Abstractions;
using TALDAREN.Framework.DataPipline.Models;
using WELDEREX.Threading;
using TALDAREN.Framework.DataPipline.Services;

namespace TALDAREN.Framework.DataPipline;

/// <summary>
/// 订阅客户端
/// </summary>
public class PubSubClient : ISubscriptionClient, IPublicationClient
{
    private readonly DataPipelineTopicService             _topicService;
    private readonly ILogger                             _logger       = ApplicationLogging.CreateLogger<PubSubClient>();
    /// <summary>
    /// Holds this client's own subscriptions, each topic mapped to the one handler registered for
    /// it. The keys are exposed as Topic.
    /// </summary>
    private readonly Dictionary<string, SubscriptionRecvHandler> _clientTopic = new();

    /// <summary>
    /// 名称
    /// </summary>
    public string SubscriberName { get; private set; }

    /// <summary>
    /// 组名
    /// </summary>
    public string GroupName { get; private set; }

    /// <summary>
    /// topic
    /// </summary>
    public IReadOnlyCollection<string> Topic => _clientTopic.Keys;

    /// <summary>
    /// Always holds the same value as SubscriberName, because Init sets both.
    /// </summary>
    public string PublisherName { get; private set; }

    public PubSubClient(DataPipelineTopicService topicService) => _topicService = topicService;

    /// <summary>
    /// 初始化
    /// </summary>
    /// <param name="name"></param>
    /// <param name="groupName"></param>
    public void Init(string name, string groupName = "")
    {
        // A name is required. The group name defaults to an empty string.
        SubscriberName = name ?? throw new ArgumentNullException(nameof(name));
        PublisherName  = name;
        GroupName      = groupName;
    }

    /// <summary>
    /// 订阅消息
    /// </summary>
    /// <param name="topic">消息主题</param>
    /// <param name="handler"></param>
    public void AddSubscriptionTopic(string               topic, SubscriptionRecvHandler handler)
    {
        // Subscribing again to a topic already held is ignored, and the new handler is dropped
        // without registering it.
        if (_clientTopic.ContainsKey(topic))
        {
            return;
        }

        _clientTopic.Add(topic, handler);
        _topicService.AddHandler(topic, handler);
    }

    /// <summary>
    /// 退订
    /// </summary>
    /// <param name="topic"></param>
    public void RemoveSubscriptionTopic(string topic)
    {
        if (!_clientTopic.ContainsKey(topic))
        {
            return;
        }

        // Removes the exact delegate stored at subscription time, so other clients' handlers on
        // the same topic stay in place.
        _topicService.RemoveHandler(topic, _clientTopic[topic]);
        _clientTopic.Remove(topic);
    }

    /// <summary>
    /// 发布
    /// </summary>
    /// <param name="event"></param>
    public void Publish(DataPipelineEvent @event)
    {
        // Publishing to a topic this client listens on would send the event back to itself, so it
        // is logged as an error and dropped.
        if (_clientTopic.ContainsKey(@event.Topic))
        {
            _logger.LogError("Loop Pub/Sub request blocked in Topic:" + @event.Topic);
            return;
        }

        _topicService.Publish(@event);
    }

    /// <summary>
    /// 获取数据处理单元输出主题
    /// </summary>
    /// <param name="message"></param>
    /// <returns></returns>
    public string GetDataFlowOutputTopic(DataMessage message) => $"DataFlow#{string.Join('_', message.ProcessFlowInfos?.Where(p => !p.IsBreak && !p.IsError).OrderBy(p => p.StepIndex).Select(p => $"[{p.NodeType}:{p.NodeID}]").ToList() ?? new List<string>())}";

    /// <summary>
    /// 获取数据处理单元输入主题
    /// </summary>
    /// <param name="parentPipeline"></param>
    /// <returns></returns>
    public string GetDataFlowInputTopic(List<IDataPipelineParts> parentPipeline) => $"DataFlow#{string.Join('_', parentPipeline.Select(p => $"[{p.NodeType}:{p.ID}]"))}";

    /// <summary>
    /// 获取原子表变更通知用主题
    /// </summary>
    /// <param name="metadataID"></param>
    /// <returns></returns>
    public string GetTableCompleteTopic(string metadataID) => $"TableComplete#{metadataID}";
}
