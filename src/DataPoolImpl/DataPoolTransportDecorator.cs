/*
 * Wraps a data pool so that it takes batches from a pub/sub topic and runs them on its own queue.
 * Configure derives the input topic from the upstream parts, so it must run before Start, which
 * subscribes OnRecv to that topic. The queue worker records this node on each message, runs the
 * inner pool's Handle and publishes the messages that carry no break or error flags. Stop
 * unsubscribes, disposes the queue and stops the inner pool, and Dispose calls Stop.
 */
using TALDAREN.Framework.DataPipline.Abstractions;
using TALDAREN.Framework.DataPipline.Const;
using TALDAREN.Framework.DataPipline.Models;
using Microsoft.Extensions.Logging;
using WELDEREX.Threading;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TALDAREN.Framework.DataPipline.DataPoolImpl
{
    /// <summary>
    /// 内存队列数据源装饰器，用于管道传输数据
    /// </summary>
    internal sealed class DataPoolTransportDecorator : DataPoolBase, IQueueCacheable, IRunningControl, IPipelinePartsDecorator, IDisposable
    {
        private DataPoolBase _inner;
        private PubSubClient _pubSubClient;
        private readonly ILogger _logger;
        private readonly LimitQueueThreadPool<List<DataMessage>> _threadPool;
        private string _inputTopic;

        public IDataPipelineParts<IDataPipelinePartsConfig> Inner => _inner as IDataPipelineParts<IDataPipelinePartsConfig>;

        public string Tag { get => _threadPool.Tag; set => _threadPool.Tag = value; }

        /// <summary>
        /// Reports the inner pool's own queue length when it has one, otherwise the number of
        /// batches waiting in this decorator's queue.
        /// </summary>
        public int CurrentQueueLength => _inner is IQueueCacheable cacheable ? cacheable.CurrentQueueLength : _threadPool.CurrentQueueLength;

        public override string ID => _inner.ID;

        protected override void Process(List<DataMessage> messages)
        {
            _threadPool.QueueUserWorkItem(messages);
        }

        public override void Configure(List<IDataPipelineParts> parentPipeline)
        {
            _inputTopic = _pubSubClient.GetDataFlowInputTopic(parentPipeline);
            _inner.Configure(parentPipeline);
        }

        public DataPoolTransportDecorator(DataPoolBase inner, PubSubClient pubSubClient) : base(inner.Config)
        {
            _inner = inner;
            _pubSubClient = pubSubClient;

            // Initialises the client with the node type and ID joined by a colon, for example
            // "DataPool:pool1" for a pool with ID pool1, plus the config's GroupName.
            _pubSubClient.Init($"{inner.NodeType}:{inner.ID}", inner.Config.GroupName);

            _logger = ApplicationLogging.CreateLogger(GetType().FullName);

            // The first queue argument is 1 for configs implementing IAllowDiscard and 5000
            // otherwise. ThreadPoolFunc is the worker for every queued batch.
            var limit = typeof(IAllowDiscard).IsAssignableFrom(inner.Config.GetType()) ? 1 : 5000;//丢弃过期数据只保留1 条
            _threadPool = new LimitQueueThreadPool<List<DataMessage>>(limit,
                ThreadPoolFunc, 1, 0, 30);
        }

        private void OnRecv(DataPipelineEvent @event)
        {
            _logger.LogTrace("OnRecv " + @event.Topic);
            var messages = @event.DataMessages;
            // Calls Process directly, skipping the base Handle, so receiving a batch only enqueues
            // it and the real work happens in ThreadPoolFunc.
            Process(messages);
        }

        private void ThreadPoolFunc(List<DataMessage> messages)
        {
            messages.ForEach(p => p.AddProcessFlowInfo(this));
            _inner.Handle(messages);
            // Keeps messages whose flow info, from any stage, has no break or error flag. For
            // example, if the inner pool threw, Handle marks all messages with the error and none
            // are published.
            var filteredResult = messages.Where(p => p.ProcessFlowInfos.All(a => !a.IsBreak && !a.IsError)).ToList();
            if (filteredResult.Any())
            {
                // Config is the inner pool's config, passed to the base constructor. Without
                // MetadataBasicInfo nothing is published.
                if (Config.MetadataBasicInfo != null)
                    _pubSubClient.Publish(
                        new DataPipelineEvent(_pubSubClient.GetTableCompleteTopic(Config.MetadataBasicInfo?.ID), filteredResult));
            }
        }

        /// <summary>
        /// 启动
        /// </summary>
        public void Start()
        {
            _pubSubClient.AddSubscriptionTopic(_inputTopic, OnRecv);

            var control = _inner as IRunningControl;
            control?.Start();
        }

        /// <summary>
        /// 停止
        /// </summary>
        public void Stop()
        {
            _pubSubClient.RemoveSubscriptionTopic(_inputTopic);
            _threadPool.Dispose();

            var control = _inner as IRunningControl;
            control?.Stop();
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
