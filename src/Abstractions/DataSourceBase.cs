/*
 * Base for pipeline data sources. A subclass supplies Configure and calls PublishDataMessage,
 * which queues message batches on a LimitQueueThreadPool instead of publishing them inline. The
 * pool's worker, ThreadPoolFunc, gets this node's input topic from the shared PubSubClient and
 * publishes each batch as one DataPipelineEvent. Stop and Dispose both dispose the pool.
 */
using TALDAREN.Framework.DataPipline.Const;
using TALDAREN.Framework.DataPipline.Models;
using Newtonsoft.Json;
using WELDEREX.Threading;
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TALDAREN.Framework.DataPipline.Abstractions
{
    public abstract class DataSourceBase<T> : IDataPipelineParts<T>, IQueueCacheable, IRunningControl, IDisposable
        where T : IDataSourceConfig
    {
        private readonly LimitQueueThreadPool<List<DataMessage>> _threadPool;
        protected readonly PubSubClient _pubSubClient;
        public abstract void Configure(List<IDataPipelineParts> parentPipeline);

        public string ID => Config.ID;

        public NodeType NodeType => Const.NodeType.DataSource;

        public T Config { get; }

        public int CurrentQueueLength => _threadPool.CurrentQueueLength;

        public void Start()
        {

        }

        public void Stop()
        {
            _threadPool.Dispose();
        }

        public void Dispose()
        {
            Stop();
        }

        public DataSourceBase(T config,PubSubClient pubSubClient)
        {
            Config = config ?? throw new ArgumentNullException(nameof(config));
            _pubSubClient = pubSubClient;
            // Config must be set first, since ID reads Config.ID; an ID of "A1" gives the client
            // name "DataSource:A1".
            _pubSubClient.Init($"{this.NodeType}:{this.ID}", "");
            _threadPool = new LimitQueueThreadPool<List<DataMessage>>(10000, ThreadPoolFunc, 1, 0, 30);
            _threadPool.Tag = $"{config.HandlerType}_{config.ID}";
        }

        /// <summary>
        /// Returns at once; the batch is published later on the pool's worker.
        /// </summary>
        protected void PublishDataMessage(List<DataMessage> messages)
        {
            _threadPool.QueueUserWorkItem(messages);
        }

        protected void PublishDataMessage(DataMessage message)
        {
            PublishDataMessage(new List<DataMessage> { message });
        }

        /// <summary>
        /// The topic is derived from a one-element list holding just this node.
        /// </summary>
        private void ThreadPoolFunc(List<DataMessage> messages)
        {
            var topic = _pubSubClient.GetDataFlowInputTopic(new List<IDataPipelineParts>() { this });
            _pubSubClient.Publish(new DataPipelineEvent(topic, messages));
        }
    }
}
