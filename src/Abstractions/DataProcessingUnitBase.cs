/*
 * Gives processing units the same Handle wrapper as data pools. Process is run, any exception is
 * recorded on every message as error flow info rather than rethrown, and the batch is then logged.
 * The generic subclass takes its ID from its typed config.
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
    /// 数据处理单元
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class DataProcessingUnitBase<T> : DataProcessingUnitBase, IDataPipelineParts<T> where T : IDataProcessingUnitConfig
    {
        public override string ID { get => Config.ID; }

        /// <summary>
        /// Same object as the base Config, exposed with the subclass's config type.
        /// </summary>
        public new T Config { get; }

        protected DataProcessingUnitBase(T config) : base(config)
        {
            Config = config ?? throw new ArgumentNullException(nameof(config));
        }
    }

    /// <summary>
    /// 数据处理单元
    /// </summary>
    public abstract class DataProcessingUnitBase : IDataPipelineParts
    {
        private readonly ILogger _logger;

        public abstract string ID { get; }

        public NodeType NodeType => NodeType.DataProcessingUnit;
        public IDataProcessingUnitConfig Config { get; }

        public abstract void Configure(List<IDataPipelineParts> parentPipeline);

        protected abstract void Process(List<DataMessage> messages);

        public void Handle(List<DataMessage> messages)
        {
            try
            {
                Process(messages);
            }
            catch (Exception ex)
            {
                // Works on the live list, not a copy, so the messages marked are those in the list
                // when Process threw, including any Process added or removed.
                messages.ForEach(p =>
                {
                     p.UpdateProcessFlowInfo(this, ex);                  
                });
            }
            finally
            {
                // Any error flow info on any message, including errors recorded by earlier stages,
                // raises the log to Error. Otherwise the JSON is built only when Trace is enabled.
                if (messages.SelectMany(p => p.ProcessFlowInfos).Any(p => p.IsError))
                    _logger.LogError("【" + ID + "】Invoked," + JsonHelper.ToJsonString(messages));
                else if (_logger.IsEnabled(LogLevel.Trace))
                    _logger.LogTrace("【" + ID + "】Invoked," + JsonHelper.ToJsonString(messages));
            }
        }

        public DataProcessingUnitBase(IDataProcessingUnitConfig config)
        {
            Config = config ?? throw new ArgumentNullException(nameof(config));
            _logger = ApplicationLogging.CreateLogger(GetType().FullName);
        }
    }
}
