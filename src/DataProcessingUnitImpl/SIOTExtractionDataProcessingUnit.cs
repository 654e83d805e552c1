/*
 * Reads the configured variables from IVariableDataCache once per batch and attaches the same set
 * of values to every message. Alongside the values it adds "SITOExtractionTimeKey", the latest
 * update time among them, capped at the time processing started. Messages get the break flag when
 * fewer values were collected than variables configured.
 */
using TALDAREN.Framework.DataPipline.Abstractions;
using TALDAREN.Framework.DataPipline.Models;
using Microsoft.Extensions.Logging;
using TALDAREN.Unit.RuntimeValue.Abstractions;
using WELDEREX.Threading;

namespace TALDAREN.Framework.DataPipline.DataProcessingUnitImpl;


/// <summary>
/// 提取数据
/// </summary>
public class SIOTExtractionDataProcessingUnit : DataProcessingUnitBase<SIOTExtractionDataProcessingUnitConfig>
{
    private readonly IVariableDataCache _dataCache;
    private readonly ILogger _logger;

    protected override void Process(List<DataMessage> messages)
    {
        var processTime = DateTime.Now;
        _logger.LogInformation("SIOTExtractionDataProcessingUnit.Process于 {ProcessTime}", processTime.ToString("yyyy-MM-dd HH:mm:ss.fff"));

        var tagValues = GetTagValues(out var lastUpdateTime);
        // A cached update time later than the start of processing is replaced with the start time.
        if (lastUpdateTime > processTime)
        {
            lastUpdateTime = processTime;
        }
        _logger.LogInformation("变量最后更新时间为 {LastUpdateTime}", lastUpdateTime.ToString("yyyy-MM-dd HH:mm:ss.fff"));

        // The comparison is made before the time key is added. The count falls short when the
        // quality check stopped reading early, or when Variables repeats a name, since repeats
        // collapse into one dictionary key.
        var isBreak = tagValues.Count != Config.Variables.Count();
        tagValues.Add("SITOExtractionTimeKey", lastUpdateTime);

        messages.ForEach(message =>
        {
            ProcessFlowPayload payload = new ProcessFlowPayload()
            {
                Data = tagValues
            };

            message.UpdateProcessFlowInfo(this, payload, isBreak);
        });
    }

    /// <summary>
    /// With IsCheckDataQuality set, reading stops at the first variable that is missing or not
    /// Good, and the values gathered so far are returned. Without it, missing variables are stored
    /// as null.
    /// </summary>
    private Dictionary<string, object?> GetTagValues(out DateTime lastUpdateTime)
    {
        DateTime? maxUpdateTime = null;
        Dictionary<string, object?> tagValues = new Dictionary<string, object?>();
        foreach (var variable in this.Config.Variables)
        {
            var valueData = _dataCache.GetEntity(variable);

            if (this.Config.IsCheckDataQuality)
            {
                if (valueData == null)
                {
                    _logger.LogInformation("变量 " + variable + " 从IVariableDataCache中读取数值失败。");
                    break;
                }

                if (valueData.DataQuality != Unit.RuntimeValue.Models.DataQuality.Good)
                {
                    _logger.LogInformation($"变量 {variable} 的DataQuality为{valueData.DataQuality}，请检查设备连接情况！");
                    break;
                }
            }

            if (maxUpdateTime is null || (valueData?.UpdateTime > maxUpdateTime))
            {
                maxUpdateTime = valueData?.UpdateTime;
            }

            tagValues[variable] = valueData?.Value;
        }

        // When no update time was found, the current time is used.
        lastUpdateTime = maxUpdateTime ?? DateTime.Now;

        return tagValues;
    }

    public override void Configure(List<IDataPipelineParts> parentPipeline)
    {
    }

    public SIOTExtractionDataProcessingUnit(SIOTExtractionDataProcessingUnitConfig config, IVariableDataCache dataCache) : base(config)
    {
        _dataCache = dataCache ?? throw new ArgumentNullException(nameof(dataCache));
        this._logger = ApplicationLogging.CreateLogger(this.GetType().FullName!);
    }
}
