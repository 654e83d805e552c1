/*
 * Turns tag-value changes from the variable cache into pipeline data messages when a boolean
 * condition holds, and can also republish on a calendar schedule. Start picks which tags to watch
 * and which to evaluate, subscribes to the cache's TagChanged event, records a first evaluation
 * and arms a one-shot timer. Each change of a watched tag re-evaluates the condition and publishes
 * if it holds. Each timer firing republishes when the last condition held, then re-arms for the
 * next schedule point. LastExpressionResult and LastConditionResult are the state shared by the
 * change handler, the timer callback and the message builder.
 */
using TALDAREN.Framework.DataPipline.Abstractions;
using TALDAREN.Framework.DataPipline.Models;
using TALDAREN.Framework.DataPipline.Models.Metadata;
using TALDAREN.Unit.RuntimeValue.Abstractions;
using TALDAREN.Unit.Variable.Abstractions;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TALDAREN.EventBus;
using WELDEREX.Threading;

namespace TALDAREN.Framework.DataPipline.DataSourceImpl;

/// <summary>
/// 监听数据触发数据源，内存数据源
/// </summary>
public class SIOTListeningDataSource : DynamicExpressoDataSource<SIOTListeningDataSourceConfig>, IRunningControl
{
    /// <summary>
    /// Tags whose change events trigger evaluation; AddListen fills it from one of three sources,
    /// and it stays empty until Start runs.
    /// </summary>
    public string[] ListenTags { get; private set; }

    /// <summary>
    /// Tags named in the expression that the query service knows; their current cache values are
    /// bound as expression variables before each evaluation.
    /// </summary>
    public string[] ExpressionTags { get; private set; }

    /// <summary>
    /// Raw expression result of the latest evaluation, kept as the baseline for edge conditions;
    /// null before the first evaluation or after the expression yields null.
    /// </summary>
    public bool? LastExpressionResult { get; private set; }

    // 记录最近一次返回条件结果
    public bool LastConditionResult { get; private set; }

    public override void Configure(List<IDataPipelineParts> parentPipeline)
    {
    }

    #region Initialization

    /// <summary>
    /// 0xfffffffe ms is the largest due time or period System.Threading.Timer accepts, about 49.7
    /// days; used as the period so each arming fires once, and as the cap for far-off due times.
    /// </summary>
    private const uint MaxSupportedTimeout = 0xfffffffe;
    private readonly IVariableDataCache _dataCache;
    private readonly IVariableQueryService _variableQueryService;
    private readonly ILogger _logger;
    /// <summary>
    /// Payload key under which change-triggered messages carry the name of the tag that fired; the
    /// lite source uses the same key.
    /// </summary>
    public static readonly string ChangedTagName = "ChangedTagName";
    /// <summary>
    /// A non-null value is what enables scheduled republishing in Start, Stop and the compensation
    /// path.
    /// </summary>
    private readonly int? _frequencySeconds;

    /// <summary>
    /// Seconds unit only: when the timer is next expected to fire, used to shorten the following
    /// wait by however late the callback ran.
    /// </summary>
    private DateTime? _nextRunTime;
    private readonly Timer _timer;
    /// <summary>
    /// False when the current arming is only a capped waypoint toward a distant due time, so that
    /// firing must not publish.
    /// </summary>
    private bool _exec;
    private DateTime _lastInvokeTime = DateTime.Now;

    public SIOTListeningDataSource(SIOTListeningDataSourceConfig config, PubSubClient pubSubClient, IVariableDataCache dataCache, IVariableQueryService variableQueryService)
        : base(config, pubSubClient)
    {
        this._dataCache = dataCache ?? throw new ArgumentNullException(nameof(dataCache));
        this._variableQueryService = variableQueryService ?? throw new ArgumentNullException(nameof(variableQueryService));

        this._logger = ApplicationLogging.CreateLogger(this.GetType().FullName);

        // The callback-only constructor leaves the timer unarmed; Start arms it and TriggerFunc
        // re-arms it on every firing.
        _timer = new Timer(this.TriggerFunc);

        _frequencySeconds = TimeUnitEX.ToSeconds(Config.FrequencyUnit, Config.FrequencyValue);
        ListenTags = Array.Empty<string>();
        ExpressionTags = Array.Empty<string>();
    }

    #endregion Initialization

    #region Listening TriggerTags

    /// <summary>
    /// 监听
    /// </summary>
    private void AddListen()
    {
        if (this.Config.ListenTags != null)
        {
            // Explicit list mode: names the query service reports as unknown are dropped, each
            // check blocking on the async call.
            this.ListenTags = this.Config.ListenTags.Where(x => this._variableQueryService.CheckTagNameExistAsync(x).GetAwaiter().GetResult()).ToArray();
            this.ExpressionTags = TriggerExpressionHelper.GetTagsFromExpression(this.Config.Expression).Where(x => this._variableQueryService.CheckTagNameExistAsync(x).GetAwaiter().GetResult()).ToArray();
        }
        else if (this.Config.IsListenToTableVariable)
        {
            // Table mode watches the variables bound to the metadata fields, while the expression
            // still supplies the tags to evaluate.
            IEnumerable<string> listenVariables = this.Config.MetadataInfo.MetadataFieldInfos.Select(p => p.VariableName);
            this.ListenTags = listenVariables.Where(x => this._variableQueryService.CheckTagNameExistAsync(x).GetAwaiter().GetResult()).ToArray();
            var expressionTags = TriggerExpressionHelper.GetTagsFromExpression(this.Config.Expression);
            this.ExpressionTags = expressionTags.Where(x => this._variableQueryService.CheckTagNameExistAsync(x).GetAwaiter().GetResult()).ToArray();
        }
        else
        {
            // Default mode: the expression's own known tags are both watched and evaluated.
            var origin = TriggerExpressionHelper.GetTagsFromExpression(this.Config.Expression);
            this.ListenTags = origin.Where(x => this._variableQueryService.CheckTagNameExistAsync(x).GetAwaiter().GetResult()).ToArray();
            this.ExpressionTags = origin.Where(x => this._variableQueryService.CheckTagNameExistAsync(x).GetAwaiter().GetResult()).ToArray();
        }
        if (this.ListenTags.Length > 0)
        {
            // No subscription when nothing survived filtering; CancelListen repeats the same
            // length test so it only removes a handler that was added.
            this._dataCache.TagChanged += OnTagValueChanged;
        }
    }

    /// <summary>
    /// 取消监听
    /// </summary>
    private void CancelListen()
    {
        if (this.ListenTags.Length > 0)
        {
            this._dataCache.TagChanged -= OnTagValueChanged;
        }
    }

    /// <summary>
    /// 标签值变更事件
    /// </summary>
    private void OnTagValueChanged(object sender, TagChangedEventArgs e)
    {
        try
        {
            foreach (var tagValue in e.Changeds)
            {
                // Each watched tag in a batch triggers its own evaluation; with edge conditions,
                // if the cached values have not moved in between, a later evaluation in the same
                // batch compares equal results and finds no edge.
                if (this.ListenTags.Contains(tagValue.Name))
                {
                    CalculationConditionResult();
                    if (this.LastConditionResult)
                    {
                        PublishDataMessage(payload => payload.Data[ChangedTagName] = tagValue.Name);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Errors from evaluation or publishing stop at this point and are not rethrown, but
            // the remaining tags of the batch are skipped.
            this._logger.LogWarning(ex, "OnTagValueChanged throw error");
        }
    }

    #endregion Listening TriggerTags

    #region Trigger Function

    private void TriggerFunc(object state)
    {
        var now = DateTime.Now;
        // Publish only when this firing is a real schedule point; after a capped waypoint the
        // timer is just re-armed.
        if (_exec)
        {
            MessageCompensationThreadFunc();
        }
        // Re-arm from the current time; the returned period is the maximum, so the timer fires
        // once per arming.
        var value = GetDueTimeAndPeriod(now, Config.CreateTime, Config.FrequencyValue, Config.FrequencyUnit);
        if (value != null)
        {
            TimeSpan dueTime = value.Value.dueTime;
            TimeSpan period = value.Value.period;
            _exec = TimerTimeSpanAdjustment(ref dueTime, ref period);

            // For seconds, GetDueTimeAndPeriod returns the bare interval with no anchor, so
            // lateness would add up without the correction below.
            if (Config.FrequencyUnit is TimeUnit.秒)
            {
                //支持秒级
                var delaySeconds = TimeSpan.Zero;
                if (_nextRunTime != null && _nextRunTime < now)
                {
                    //弥补延迟
                    delaySeconds = _nextRunTime.Value - now;
                    // A delay longer than the interval would give a negative due time, which
                    // Timer.Change rejects, so no correction is applied then.
                    if (dueTime.Add(delaySeconds) < TimeSpan.Zero)
                    {
                        delaySeconds = TimeSpan.Zero;
                    }
                }
                _timer.Change(dueTime.Add(delaySeconds), period);
                if (dueTime != TimeSpan.Zero)
                {
                    _nextRunTime = now.Add(dueTime.Add(delaySeconds));
                }
                else
                {
                    _nextRunTime = null;
                }
            }
            else
            {
                // Minute and longer units are realigned to CreateTime on every firing, so they
                // need no lateness correction.
                _timer.Change(dueTime, period);
            }
        }
    }

    /// <summary>
    /// Returns the wait until the next schedule point anchored at effectiveDateTime, or null when
    /// interval or unit is missing or the unit is not handled. Example: anchor 10:00, now 10:07:30,
    /// interval 5 minutes: exceedCount is 7 / 5 = 1, late jumps to 10:05, the loop steps to 10:10
    /// and the wait is 150000 ms.
    /// </summary>
    public static (TimeSpan dueTime, TimeSpan period)? GetDueTimeAndPeriod(DateTime nowDateTime, DateTime effectiveDateTime, int? interval, TimeUnit? unit)
    {
        if (interval == null || unit == null)
        {
            return null;
        }

        var dueTime = TimeSpan.FromMilliseconds(MaxSupportedTimeout);
        if (effectiveDateTime > nowDateTime)
        {
            // Before the anchor, the first point is the anchor itself; this wait can exceed the
            // timer limit, which TimerTimeSpanAdjustment caps.
            dueTime = effectiveDateTime - nowDateTime;
        }
        else
        {
            var late = effectiveDateTime;
            int exceedCount = 0;

            switch (unit)
            {
                case TimeUnit.年:
                    // The jump counts whole intervals from calendar-field differences; the loop
                    // then moves forward to the first point at or after now.
                    exceedCount = (nowDateTime.Year - late.Year) / interval.Value;
                    late = late.AddYears(exceedCount * interval.Value);
                    while (late < nowDateTime)
                    {
                        late = late.AddYears(interval.Value);
                    }
                    break;

                case TimeUnit.月:
                    // Month difference across years, e.g. from March of one year to February of
                    // the next gives 12 + 2 - 3 = 11.
                    exceedCount = (nowDateTime.Year - late.Year) * 12 + nowDateTime.Month - late.Month;
                    exceedCount /= interval.Value;
                    late = late.AddMonths(exceedCount * interval.Value);
                    while (late < nowDateTime)
                    {
                        late = late.AddMonths(interval.Value);
                    }
                    break;

                case TimeUnit.日:
                    // Elapsed days are truncated; e.g. 9.5 days with interval 3 gives 9 / 3 = 3
                    // intervals, late lands on day 9, and the loop moves it to day 12, a 2.5-day
                    // wait.
                    exceedCount = (int)(nowDateTime - late).TotalDays;
                    exceedCount /= interval.Value;
                    late = late.AddDays(exceedCount * interval.Value);
                    while (late < nowDateTime)
                    {
                        late = late.AddDays(interval.Value);
                    }
                    break;

                case TimeUnit.时:
                    exceedCount = (int)(nowDateTime - late).TotalHours;
                    exceedCount /= interval.Value;
                    late = late.AddHours(exceedCount * interval.Value);
                    while (late < nowDateTime)
                    {
                        late = late.AddHours(interval.Value);
                    }
                    break;

                case TimeUnit.分:
                    exceedCount = (int)(nowDateTime - late).TotalMinutes;
                    exceedCount /= interval.Value;
                    late = late.AddMinutes(exceedCount * interval.Value);
                    while (late < nowDateTime)
                    {
                        late = late.AddMinutes(interval.Value);
                    }
                    break;

                case TimeUnit.秒:
                    // Seconds ignore the anchor: the next firing is one interval from now, and
                    // TriggerFunc corrects lateness instead.
                    return (TimeSpan.FromSeconds(interval.Value), TimeSpan.FromMilliseconds(MaxSupportedTimeout));

                default:
                    return null;
            }

            dueTime = late - nowDateTime;
        }

        // Rounded up to whole milliseconds so a sub-millisecond remainder never shortens the wait
        // below the target point.
        return (TimeSpan.FromMilliseconds(Math.Ceiling(dueTime.TotalMilliseconds)), TimeSpan.FromMilliseconds(MaxSupportedTimeout));
    }

    /// <summary>
    /// Caps both spans at the timer limit and returns false when the due time was capped, meaning
    /// the firing comes before the real point and only re-arms. Example: 60 days until the anchor
    /// exceeds about 49.7 days, so the first firing comes at the cap and TriggerFunc computes the
    /// remaining wait.
    /// </summary>
    public static bool TimerTimeSpanAdjustment(ref TimeSpan dueTime, ref TimeSpan period)
    {
        bool exec = true;
        if ((long)dueTime.TotalMilliseconds > MaxSupportedTimeout)
        {
            dueTime = TimeSpan.FromMilliseconds(MaxSupportedTimeout);
            exec = false;
        }
        if ((long)period.TotalMilliseconds > MaxSupportedTimeout)
        {
            period = TimeSpan.FromMilliseconds(MaxSupportedTimeout);
        }
        return exec;
    }

    #endregion Trigger Function

    #region IRunningControl

    /// <summary>
    /// The first evaluation needs the tags chosen by AddListen; in edge mode it only records
    /// LastExpressionResult, so nothing is published at start.
    /// </summary>
    public void Start()
    {
        AddListen();
        // 计算初始结果
        CalculationConditionResult();

        if (_frequencySeconds != null)
        {
            // First arming mirrors TriggerFunc without lateness correction, since _nextRunTime is
            // still unset.
            var value = GetDueTimeAndPeriod(DateTime.Now, Config.CreateTime, Config.FrequencyValue, Config.FrequencyUnit);
            if (value != null)
            {
                TimeSpan dueTime = value.Value.dueTime;
                TimeSpan period = value.Value.period;
                _exec = TimerTimeSpanAdjustment(ref dueTime, ref period);
                _timer.Change(dueTime, period);
            }
        }
    }

    public void Stop()
    {
        CancelListen();
        if (_frequencySeconds != null)
        {
            // Once disposed, the timer throws on Timer.Change, so scheduling cannot resume on this
            // instance.
            _timer.Dispose();
        }
    }

    /// <summary>
    /// 计算条件结果
    /// </summary>
    /// <returns></returns>
    private void CalculationConditionResult()
    {
        // Table mode is level-triggered: the condition holds whenever the expression is true, or
        // always when there is no expression. Otherwise it is edge-triggered by ConditionDetail
        // against the previous result; for 变真, previous false and now true gives true, previous
        // true and now true gives false. With no previous result the condition is false.
        bool current = false;
        bool? result = null;
        if (this.Config.IsListenToTableVariable)
        {
            if (this.Config.HasExpression)
            {
                // 计算有值
                this.ExpressionTags.ToList().ForEach(
                    x => this.SetExpressionVariable(x, this.GetTagValue(x))
                    );
                // 执行计算
                result = this.ExecuteExpression(this.Config.Expression);
                // 无值情况会导致报错
                current = result == true;
            }
            else
            {
                current = true;
            }
        }
        else
        {
            // 计算有值
            this.ExpressionTags.ToList().ForEach(
                x => this.SetExpressionVariable(x, this.GetTagValue(x))
                );
            // 执行计算
            result = this.ExecuteExpression(this.Config.Expression);
            if (result != null)
            {
                if (this.LastExpressionResult != null)
                {
                    // 之前值和现在值进行比较
                    current = this.Config.ConditionDetail switch
                    {
                        ConditionDetail.Unknow => false,
                        ConditionDetail.变真 => this.LastExpressionResult != true && result == true,
                        ConditionDetail.变假 => this.LastExpressionResult != false && result == false,
                        ConditionDetail.变化 => this.LastExpressionResult != result,
                        _ => throw new NotImplementedException(),
                    };
                }
            }
        }
        // Stored even when null, so a null result clears the baseline and the next non-null result
        // cannot count as an edge.
        this.LastExpressionResult = result;
        // The timer compensation also reads this, so a condition that held keeps scheduled
        // republishing on until the next change re-evaluates it.
        this.LastConditionResult = current;
    }

    #endregion IRunningControl

    #region GetDataMessage
    /// <summary>
    /// Change-triggered path: payloadSetting adds entries to the built payload, and the inherited
    /// publisher sends the message.
    /// </summary>
    private void PublishDataMessage(Action<ProcessFlowPayload> payloadSetting = null)
    {
        var message = this.GetDataMessage(payloadSetting);
        // Checked first so the message is serialized to JSON only when trace logging is on.
        if (this._logger.IsEnabled(LogLevel.Trace))
        {
            this._logger.LogTrace($"【{this.ID}】Invoked," + message.ToJsonString());
        }
        base.PublishDataMessage(message);
    }

    private DataMessage GetDataMessage(Action<ProcessFlowPayload> payloadSetting = null)
    {
        var message = new DataMessage(Config);
        message.AddProcessFlowInfo(this);
        if (Config.IsFillMetadataVariableValue)
        {
            // Maps each metadata field name to its variable's current cache value, null when the
            // cache has no entry; duplicate field names make ToDictionary throw.
            var data = Config.MetadataInfo.MetadataFieldInfos.ToDictionary(
                                                                   p => p.Name,
                                                                   p => GetTagValue(p.VariableName));
            var payload = new ProcessFlowPayload { Data = data };
            // Applied after the data is filled, so in the change path the ChangedTagName entry
            // overwrites any field of that name.
            payloadSetting?.Invoke(payload);
            message.UpdateProcessFlowInfo(this, payload);
        }
        else
        {
            var payload = new ProcessFlowPayload { Data = new Dictionary<string, object>() };
            payloadSetting?.Invoke(payload);
            message.UpdateProcessFlowInfo(this, payload);
        }
        this._lastInvokeTime = DateTime.Now;
        return message;
    }

    /// <summary>
    /// Reads only the cache; a tag with no cache entry yields null.
    /// </summary>
    private object GetTagValue(string tag)
    {
        var variableValue = this._dataCache.GetEntity(tag);
        if (variableValue == null)
        {
            return null;
        }
        else
        {
            return variableValue.Value;
        }
    }

    /// <summary>
    /// Scheduled republish of the current state, only when scheduling is enabled and the last
    /// evaluated condition held; these messages have no changed-tag entry.
    /// </summary>
    private void MessageCompensationThreadFunc()
    {
        if (_frequencySeconds == null)
        {
            return;
        }
        if (!LastConditionResult)
        {
            return;
        }
        var message = GetDataMessage();
        if (this._logger.IsEnabled(LogLevel.Trace))
        {
            this._logger.LogTrace($"【{this.ID}】Invoked By MessageCompensationThread," + message.ToJsonString());
        }
        // Binds to the inherited overload that takes a DataMessage, which is why this path logs on
        // its own above.
        PublishDataMessage(message);
    }
    #endregion GetDataMessage
}

/// <summary>
/// Settings for the listening source; a null ListenTags selects the table or expression mode in
/// AddListen.
/// </summary>
public class SIOTListeningDataSourceConfig : IDataSourceConfig
{
    /// <summary>
    /// Anchor for minute and longer schedules; it defaults to when the config object is built.
    /// </summary>
    public DateTime CreateTime { get; set; } = DateTime.Now;
    public SIOTListeningDataSourceConfig(string id, SIOTMetadataInfo metadataInfo, string expression,
        ConditionDetail conditionDetail, int? frequencyValue, TimeUnit frequencyUnit,
        bool isFillMetadataVariableValue, bool isListenToTableVariable)
    {
        this.ID = id;
        // Required because table mode and value filling both read its field list.
        MetadataInfo = metadataInfo ?? throw new ArgumentNullException(nameof(metadataInfo));
        Expression = expression;
        ConditionDetail = conditionDetail;
        FrequencyValue = frequencyValue;
        FrequencyUnit = frequencyUnit;
        IsFillMetadataVariableValue = isFillMetadataVariableValue;
        IsListenToTableVariable = isListenToTableVariable;
    }
    /// <summary>
    /// 唯一KEY
    /// </summary>
    public string ID { get; set; }

    /// <summary>
    /// 类型
    /// </summary>
    public string Type => "SIOTListening";

    /// <summary>
    /// 类型
    /// </summary>
    public Type HandlerType => typeof(SIOTListeningDataSource);

    /// <summary>
    /// 验证设置
    /// </summary>
    public void Check()
    {
    }

    /// <summary>
    /// 监听表格数据
    /// </summary>
    public SIOTMetadataInfo MetadataInfo { get; set; }

    /// <summary>
    /// 计算表达式，用于计算单变量，复杂的计算表达式，变量为模型字段名，表达式结果为Boolean才会被生成
    /// <para>计算结果可以通过QUERY , Lastvalue 消息获取， 变量名为 LastExpressionResult</para>
    /// <para>条件结果可以通过QUERY , Lastvalue 消息获取， 变量名为 LastConditionResult</para>
    /// </summary>
    public string Expression { get; set; }

    /// <summary>
    /// 触发条件, 当计算表达式值修改时有效
    /// </summary>
    public ConditionDetail ConditionDetail { get; set; }

    /// <summary>
    /// 频率周期
    /// </summary>
    public int? FrequencyValue { get; set; }

    /// <summary>
    /// 数据频率
    /// </summary>
    public TimeUnit FrequencyUnit { get; set; }

    /// <summary>
    /// 是否补全值
    /// <para>获取标签真实值，但会造成性能损失</para>
    /// </summary>
    public bool IsFillMetadataVariableValue { get; set; } = false;

    /// <summary>
    /// 字段的变量的值改变后即触发
    /// <para>则字段的对应的变量现在默认是触发变量</para>
    /// </summary>
    public bool IsListenToTableVariable { get; set; } = false;

    /// <summary>
    /// 是否有表达式
    /// </summary>
    public bool HasExpression => !string.IsNullOrWhiteSpace(Expression);

    /// <summary>
    /// 监听变量值
    /// </summary>
    public IEnumerable<string> ListenTags { get; set; }
}
