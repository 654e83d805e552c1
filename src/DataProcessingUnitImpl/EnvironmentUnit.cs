/*
 * Adds environment data to each message: its creation time under "记录时间" and a numeric "_id" that
 * rises strictly within the process.
 */
using TALDAREN.Framework.DataPipline.Abstractions;
using TALDAREN.Framework.DataPipline.Models;
using System;
using System.Collections.Generic;

namespace TALDAREN.Framework.DataPipline.DataProcessingUnitImpl
{
    /// <summary>
    /// 环境参数单元 用于提供环境参数
    /// </summary>
    public class EnvironmentUnit : DataProcessingUnitBase<EnvironmentUnitConfig>
    {
        /// <summary>
        /// Static, so one lock and one counter serve every EnvironmentUnit instance.
        /// </summary>
        private static readonly object _idLocker = new object();
        private static long _lastId;

        protected override void Process(List<DataMessage> messages)
        {

            messages.ForEach(p =>
            {
                long id;
                // The id is the larger of the current tick count and the last id plus one. For
                // example, with last = 1000 and Now.Ticks = 1000 the id is 1001, so two messages
                // in one tick, or a clock that steps back, still get distinct, rising ids.
                lock (_idLocker) id = _lastId = Math.Max(System.DateTime.Now.Ticks, _lastId + 1);

                // The record time is the message's own CreateTime, not the time this unit ran.
                p.UpdateProcessFlowInfo(this, new ProcessFlowPayload()
                {
                    Data = new Dictionary<string, object>
                    {
                        {
                            "记录时间", p.CreateTime
                        },
                        {
                            "_id", id
                        }
                    }
                });
            });
        }

        /// <summary>
        /// 配置父数据管道信息
        /// </summary>
        /// <param name="parentPipeline">父数据管道信息</param>
        public override void Configure(List<IDataPipelineParts> parentPipeline)
        {
        }

        public EnvironmentUnit(EnvironmentUnitConfig config) : base(config)
        {
        }
    }
}
