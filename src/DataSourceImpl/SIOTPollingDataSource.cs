/*
 * Polls cached variable values on a schedule aligned to the effective start time and publishes
 * them as data messages. A single timer is re-armed as a one-shot after every tick. Each tick
 * first executes the source if the previous arming allowed it, then computes the delay to the next
 * interval boundary. When an expression is configured, a message is published only if the
 * expression, evaluated over current tag values, is true. Start resolves the expression tags and
 * arms the timer; Stop disposes it.
 */
using TALDAREN.Framework.DataPipline.Abstractions;
using TALDAREN.Framework.DataPipline.Models;
using TALDAREN.Unit.RuntimeValue.Abstractions;
using TALDAREN.Unit.Variable.Abstractions;
using Microsoft.Extensions.Logging;
using WELDEREX.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using Timer = System.Threading.Timer;

namespace TALDAREN.Framework.DataPipline.DataSourceImpl
{
    public class SIOTPollingDataSource : DynamicExpressoDataSource<SIOTPollingDataSourceConfig>, IRunningControl, IDisposable
    {
        /// <summary>
        /// Largest millisecond value used with the timer; it serves as the period so the timer
        /// never repeats on its own, and as the cap for long delays.
        /// </summary>
        const uint MaxSupportedTimeout = 0xfffffffe;

        /// <summary>
        /// False when the pending tick was shortened to the cap, so that tick only reschedules and
        /// does not execute.
        /// </summary>
        private bool _exec;
        /// <summary>
        /// Predicted time of the next tick when the unit is seconds, used to absorb lateness; null
        /// when no prediction is held.
        /// </summary>
        private DateTime? _nextRunTime;
        private readonly Timer _timer;

        private readonly ILogger _logger;
        private readonly IVariableDataCache _dataCache;
        private readonly IVariableQueryService _variableQueryService;

        public string[] ExpressionTags { get; private set; }

        public DateTime BusinessCycleEndTime {
            get; private set;
        }

        public override void Configure(List<IDataPipelineParts> parentPipeline)
        {
        }

        public SIOTPollingDataSource(SIOTPollingDataSourceConfig config, PubSubClient pubSubClient, IVariableDataCache dataCache,
            IVariableQueryService variableQueryService) : base(config, pubSubClient)
        {
            _dataCache = dataCache ?? throw new ArgumentNullException(nameof(dataCache));
            _variableQueryService = variableQueryService ?? throw new ArgumentNullException(nameof(variableQueryService));
            _timer = new Timer(TriggerFunc);
            _logger = ApplicationLogging.CreateLogger(this.GetType().FullName);
            this.ExpressionTags = Array.Empty<string>();
        }

        void TriggerFunc(object? state)
        {
            var nowDateTime = DateTime.Now;

            if (_exec)
                ExecuteSource();

            var dueTimeAndPeriod = GetDueTimeAndPeriod(nowDateTime, Config.EffectiveDateTime, Config.FrequencyValue, Config.FrequencyUnit);
            if (dueTimeAndPeriod is not null)
            {
                var (dueTime, period) = dueTimeAndPeriod.Value;
                _exec = TimerTimeSpanAdjustment(ref dueTime, ref period);
                if (Config.FrequencyUnit == TimeUnit.秒)
                {
                    TimeSpan oneMoreOffset = TimeSpan.Zero;
                    // If the timer fired after its predicted time, the lateness is taken off the
                    // next delay. Example: interval 5 s, tick predicted at 10:00:05 but fired at
                    // 10:00:05.2, so the offset is -0.2 s and the next delay is 4.8 s. The offset
                    // is dropped if it would make the delay negative.
                    if (_nextRunTime is not null && _nextRunTime < nowDateTime)
                    {
                        oneMoreOffset = _nextRunTime.Value - nowDateTime;
                        if (dueTime.Add(oneMoreOffset) < TimeSpan.Zero)
                            oneMoreOffset = TimeSpan.Zero;
                    }
                    _timer.Change(dueTime.Add(oneMoreOffset), period);
                    if (dueTime!=TimeSpan.Zero)
                        _nextRunTime = nowDateTime.Add(dueTime.Add(oneMoreOffset));
                    else _nextRunTime = null;
                }
                else
                    _timer.Change(dueTime, period);
            }
        }

        private void ExecuteSource()
        {
            var dataMessage = CreateDataMessage();
            if (this.Config.HasExpression)
            {
                // Each resolved tag is bound into the expression with its current cached value,
                // which is null when the cache has no entry.
                this.ExpressionTags.ToList().ForEach(x => this.SetExpressionVariable(x, GetTagValue(x)));
                var result = this.ExecuteExpression(this.Config.Expression);
                // A null or false result ends the tick without publishing anything.
                if (!result.HasValue || !result.Value) return;
            }

            dataMessage.AddProcessFlowInfo(this);

            if (!this.Config.IsAggregateTable)
            {
                var datas = new Dictionary<string, object>();
                // Maps each metadata field name to its variable's cached value; Dictionary.Add
                // throws if two fields share a name.
                this.Config.MetadataInfo.MetadataFieldInfos
                    .ForEach(x => datas.Add(x.Name, GetTagValue(x.VariableName)));

                dataMessage.UpdateProcessFlowInfo(this, new ProcessFlowPayload
                {
                    Data = datas
                }, false);
            }
            else
            {
                // Aggregate tables publish an empty payload.
                dataMessage.UpdateProcessFlowInfo(this, new ProcessFlowPayload
                {
                    Data = new Dictionary<string, object>()
                }, false);
            }

            if (this._logger.IsEnabled(LogLevel.Trace))
            {
                this._logger.LogTrace($"【{ID}】Invoked,{
                    JsonHelper.ToJsonString(dataMessage)}");
            }
            PublishDataMessage(dataMessage);
        }

        private DataMessage CreateDataMessage()
        {
            return new DataMessage(Config);
        }

        private object? GetTagValue(string tag)
        {
            return _dataCache.GetEntity(tag)?.Value;
        }

        public void Start()
        {
            if (Config.HasExpression)
            {
                var tags = TriggerExpressionHelper.GetTagsFromExpression(this.Config.Expression);
                // Keeps only the tags that the query service reports as existing, blocking on each
                // asynchronous check.
                this.ExpressionTags = tags.Where(x => _variableQueryService.CheckTagNameExistAsync(x).GetAwaiter().GetResult()).ToArray();
            }

            var dueTimeAndPeriod = GetDueTimeAndPeriod(DateTime.Now, Config.EffectiveDateTime, Config.FrequencyValue, Config.FrequencyUnit);
            if (dueTimeAndPeriod is not null)
            {
                var (dueTime, period) = dueTimeAndPeriod.Value;
                _exec = TimerTimeSpanAdjustment(ref dueTime, ref period);
                // The first tick fires after the computed delay; from then on TriggerFunc re-arms
                // the timer.
                _timer.Change(dueTime, period);
            }
        }

        public void Stop()
        {
            Dispose();
        }

        public void Dispose()
        {
            _timer.Dispose();
        }

        /// <summary>
        /// Returns the delay to the next tick with a non-repeating period, or null when the
        /// interval or unit is missing or the unit is unknown. Before the effective time, the delay
        /// is the time left until it. After it, the effective time is advanced by whole intervals
        /// to the first boundary not before now. Example in minutes, interval 10, effective 10:00,
        /// now 10:25: times is 2, temp becomes 10:20, the loop moves it to 10:30, and the delay is
        /// 5 minutes. The seconds unit always waits one interval.
        /// </summary>
        public static (TimeSpan dueTime, TimeSpan period)? GetDueTimeAndPeriod(DateTime nowDateTime, DateTime effectiveDateTime, int? interval, TimeUnit? unit)
        {
            if (interval is null || unit is null)
                return null;
            var period = TimeSpan.FromMilliseconds(MaxSupportedTimeout);
            TimeSpan dueTime;
            if (effectiveDateTime <= nowDateTime)
            {
                var temp = effectiveDateTime;
                var times = 0;
                switch (unit)
                {
                    // The interval count is only an estimate and can fall short; the while loop
                    // finishes the step to a boundary that is not before now.
                    case TimeUnit.年: times = (nowDateTime.Year - temp.Year) / interval.Value; temp = temp.AddYears(times * interval.Value); while (temp < nowDateTime) temp = temp.AddYears(interval.Value); break;
                    case TimeUnit.月: times = ((nowDateTime.Year - temp.Year) * 12 + nowDateTime.Month - temp.Month) / interval.Value; temp = temp.AddMonths(times * interval.Value); while (temp < nowDateTime) temp = temp.AddMonths(interval.Value); break;
                    case TimeUnit.日: times = (int)(nowDateTime - temp).TotalDays / interval.Value; temp = temp.AddDays(times * interval.Value); while (temp < nowDateTime) temp = temp.AddDays(interval.Value); break;
                    case TimeUnit.时: times = (int)(nowDateTime - temp).TotalHours / interval.Value; temp = temp.AddHours(times * interval.Value); while (temp < nowDateTime) temp = temp.AddHours(interval.Value); break;
                    case TimeUnit.分: times = (int)(nowDateTime - temp).TotalMinutes / interval.Value; temp = temp.AddMinutes(times * interval.Value); while (temp < nowDateTime) temp = temp.AddMinutes(interval.Value); break;
                    case TimeUnit.秒: return (TimeSpan.FromSeconds(interval.Value), TimeSpan.FromMilliseconds(MaxSupportedTimeout)); 
                    default:return null;
                }
                dueTime = temp - nowDateTime;
            }
            else
                dueTime = effectiveDateTime - nowDateTime; ;
            return (TimeSpan.FromMilliseconds(Math.Ceiling(dueTime.TotalMilliseconds)), TimeSpan.FromMilliseconds(MaxSupportedTimeout));
        }
        /// <summary>
        /// Caps both spans at the timer maximum and returns false when the delay had to be capped,
        /// so the tick at the cap only serves as a waypoint.
        /// </summary>
        public static bool TimerTimeSpanAdjustment(ref TimeSpan dueTime, ref TimeSpan period)
        {
            var exec = true;
            if ((long)dueTime.TotalMilliseconds > MaxSupportedTimeout)
            {
                dueTime = TimeSpan.FromMilliseconds(MaxSupportedTimeout);
                exec = false;
            }
            if ((long)period.TotalMilliseconds > MaxSupportedTimeout)
                period = TimeSpan.FromMilliseconds(MaxSupportedTimeout);
            return exec;
        }
    }
}
