/*
 * Supplies the shared base for data pools. Subclasses implement Process and Configure, and callers
 * go through Handle. Handle runs Process and, if it throws, records the exception as error flow
 * info on every message in the batch instead of rethrowing; it then logs the batch. The generic
 * subclass binds a typed config and takes its ID from that config.
 */
using TALDAREN.Framework.DataPipline.Const;
using TALDAREN.Framework.DataPipline.Models;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using WELDEREX.Threading;

namespace TALDAREN.Framework.DataPipline.Abstractions
{
    /// <summary>
    /// 数据池
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class DataPoolBase<T> : DataPoolBase, IDataPipelineParts<T> where T : IDataPoolConfig
    {
        public override string ID { get => Config.ID; }

        /// <summary>
        /// Hides the base Config with the typed one. Both are set from the same constructor
        /// argument, so they refer to the same object.
        /// </summary>
        public new T Config { get; }

        protected DataPoolBase(T config) : base(config)
        {
            Config = config ?? throw new ArgumentNullException(nameof(config));
        }
    }

    /// <summary>
    /// 数据池
    /// </summary>
    public abstract class DataPoolBase : IDataPipelineParts
    {
        private readonly ILogger _logger;

        public abstract string ID { get; }


        public abstract void Configure(List<IDataPipelineParts> parentPipeline);

        protected abstract void Process(List<DataMessage> messages);

        public NodeType NodeType => NodeType.DataPool;
        public IDataPoolConfig Config { get; }

        public void Handle(List<DataMessage> messages)
        {
            // Copies the list before Process runs, so error marking and logging cover the messages
            // as they were passed in, even if Process adds or removes list items.
            var satisfyDataMessages = messages.ToList();

            try
            {
                Process(messages);
            }
            catch (Exception ex)
            {
               satisfyDataMessages.ForEach(p =>
                {
                    p.UpdateProcessFlowInfo(this, ex);
                });

             
            }
            finally
            {
                // Checks flow info from every stage, not only this one, so an error from an
                // earlier stage also makes this pool log at Error level. The JSON is built only
                // when Trace is enabled.
                if (satisfyDataMessages.SelectMany(p => p.ProcessFlowInfos).Any(p => p.IsError))
                    _logger.LogError("【" + ID + "】Invoked," + JsonHelper.ToJsonString(satisfyDataMessages));
                else if (_logger.IsEnabled(LogLevel.Trace))
                    _logger.LogTrace("【" + ID + "】Invoked," + JsonHelper.ToJsonString(satisfyDataMessages));
            }
        }

        public DataPoolBase(IDataPoolConfig config)
        {
            Config = config ?? throw new ArgumentNullException(nameof(config));
            _logger = ApplicationLogging.CreateLogger(GetType().FullName);
        }
    }
}
