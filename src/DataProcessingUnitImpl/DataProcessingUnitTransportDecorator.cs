/*
 * Wraps a processing unit so it runs as a pub/sub pipeline node. Messages received on the input
 * topic are queued to a bounded worker pool and handed to the inner unit, and those that neither
 * broke nor errored are published onward. Configure must run before Start, because Start
 * subscribes to the topic that Configure resolves from the parent pipeline. Stop unsubscribes,
 * disposes the worker pool and stops the inner unit if it supports running control.
 */
using TALDAREN.Framework.DataPipline.Abstractions;
using TALDAREN.Framework.DataPipline.Models;
using Microsoft.Extensions.Logging;
using WELDEREX.Threading;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace TALDAREN.Framework.DataPipline.DataProcessingUnitImpl
{
    /// <summary>
    /// 传输装饰者
    /// </summary>
    internal sealed class DataProcessingUnitTransportDecorator : DataProcessingUnitBase, IQueueCacheable, IRunningControl, IPipelinePartsDecorator
    {
        private readonly DataProcessingUnitBase _inner;
        private readonly PubSubClient _pubSubClient;
        private readonly ILogger _logger;
        private readonly LimitQueueThreadPool<List<DataMessage>> _threadPool;
        private string? _inputTopic;

        public IDataPipelineParts<IDataPipelinePartsConfig>? Inner => _inner as IDataPipelineParts<IDataPipelinePartsConfig>;
        
        public string Tag { get => _threadPool.Tag; set => _threadPool.Tag = value; }

        public int CurrentQueueLength
        {
            get
            {
                var queueCache = _inner as IQueueCacheable;
                // Reports the inner unit's queue when it keeps one, otherwise this decorator's
                // worker pool queue.
                return queueCache is null ? _threadPool.CurrentQueueLength : queueCache.CurrentQueueLength;
            }
        }

        public override string ID=>this._inner.ID;

        protected override void Process(List<DataMessage> messages)
        {
            // Returns at once; the work runs later on the pool through ThreadPoolFunc.
            _threadPool.QueueUserWorkItem(messages);
        }

        public override void Configure(List<IDataPipelineParts> parentPipeline)
        {
            _inputTopic = _pubSubClient.GetDataFlowInputTopic(parentPipeline);
            this._inner.Configure(parentPipeline);
        }

        public DataProcessingUnitTransportDecorator(DataProcessingUnitBase inner, PubSubClient pubSubClient) : base(inner.Config)
        {
            this._inner = inner ?? throw new ArgumentNullException(nameof(inner));
            this._pubSubClient = pubSubClient;
            // Registers the client under the inner unit's node type and ID within its group.
            this._pubSubClient.Init($"{inner.NodeType}:{inner.ID}", inner.Config.GroupName);
            this._logger = ApplicationLogging.CreateLogger(this.GetType().FullName);
            // Config types that implement IAllowDiscard get a queue limit of 1, and all others get
            // 5000.
            var limit = typeof(IAllowDiscard).IsAssignableFrom(inner.Config.GetType()) ? 1 : 5000;
            this._threadPool = new LimitQueueThreadPool<List<DataMessage>>(limit, ThreadPoolFunc);
        }

        private void OnRecv(DataPipelineEvent? @event)
        {
            this._logger.LogTrace("OnRecv " + @event.Topic);
            var messages = @event.DataMessages;
            Process(messages);
        }

        private void ThreadPoolFunc(List<DataMessage> messages)
        {
            // Each message gets a flow entry for this decorator before the inner unit runs.
            messages.ForEach(p => p.AddProcessFlowInfo(this));
            this._inner.Handle(messages);

            // A message goes on only if none of its flow entries so far is a break or an error;
            // the output topic comes from the first surviving message, and all survivors are
            // published together.
            var filteredResult = messages.Where(p => p.ProcessFlowInfos.All(a => !a.IsBreak && !a.IsError)).ToList();
            if (filteredResult.Any())
            {
                var output = _pubSubClient.GetDataFlowOutputTopic(filteredResult.First());
                _pubSubClient.Publish(new DataPipelineEvent(output, filteredResult));
            }
        }

        public void Start()
        {
            this._pubSubClient.AddSubscriptionTopic(this._inputTopic, OnRecv);
            if (this._inner is IRunningControl r)
                r.Start();
        }

        public void Stop()
        {
            this._pubSubClient.RemoveSubscriptionTopic(this._inputTopic);
            this._threadPool.Dispose();
            if (this._inner is IRunningControl r)
                r.Stop();
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
