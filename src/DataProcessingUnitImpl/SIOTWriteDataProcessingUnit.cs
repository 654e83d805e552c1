/*
 * For each message, gathers values from the message's flow parameters into a write request, writes
 * them as one batch through IVariableTypeDeterminer, and attaches the entries that were written
 * under "WrittenResultMapDataKey" with the break flag cleared. Writing blocks until the batch
 * finishes, so messages are handled one after another.
 */
using TALDAREN.Framework.DataPipline.Abstractions;
using TALDAREN.Framework.DataPipline.Models;
using TALDAREN.Unit.RuntimeValue.Abstractions;
using Microsoft.Extensions.Logging;
using WELDEREX.Threading;

namespace TALDAREN.Framework.DataPipline.DataProcessingUnitImpl;


/// <summary>
/// 提取批量写变量数据
/// </summary>
public class SIOTWriteDataProcessingUnit : DataProcessingUnitBase<SIOTWriteDataProcessingUnitConfig>
{

    private readonly IVariableTypeDeterminer _variableTypeDeterminer;
    private readonly ILogger<SIOTWriteDataProcessingUnit> _logger;

    protected override void Process(List<DataMessage> messages)
    {
        messages.ForEach(p =>
        {
            var writeRequest = this.GetWriteRequest(p);
            var writtenResults = this.Write(writeRequest);

            var resultPayload = new ProcessFlowPayload()
            {
                Data = new Dictionary<string, object?>
                {
                    { "WrittenResultMapDataKey",writtenResults}
                }
            };
            p.UpdateProcessFlowInfo(this, resultPayload, false);
        });
    }

    public override void Configure(List<IDataPipelineParts> parentPipeline)
    {
    }

    public SIOTWriteDataProcessingUnit(SIOTWriteDataProcessingUnitConfig config, IVariableTypeDeterminer variableTypeDeterminer,
        ILogger<SIOTWriteDataProcessingUnit> logger)
        : base(config)
    {
        _variableTypeDeterminer = variableTypeDeterminer ?? throw new ArgumentNullException(nameof(variableTypeDeterminer));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Keys of VariableNameDataKeyMap are variable names and its values are the flow parameter keys
    /// to read. A key missing from the message is skipped, so that variable is not written.
    /// </summary>
    Dictionary<string, object> GetWriteRequest(DataMessage p)
    {
        var flowParamMap = p.GetFlowDynamicParamMap();

        Dictionary<string, object> writeRequest = new Dictionary<string, object>();
        this.Config.VariableNameDataKeyMap.ToList().ForEach(kv =>
        {
            if (flowParamMap.TryGetValue(kv.Value, out var value))
            {
                writeRequest[kv.Key] = value;
            }
        });


        return writeRequest;

    }
    /// <summary>
    /// Returns the request dictionary itself, trimmed to the entries that were written. Items
    /// reported with any quality other than Good are logged and removed, and a faulted or canceled
    /// write is logged and empties the dictionary. Errors are logged rather than thrown, and Wait
    /// blocks until this handling has run.
    /// </summary>
    Dictionary<string, object> Write(Dictionary<string, object> writeRequest)
    {
        this._variableTypeDeterminer.WriteVariableAsync(writeRequest, default, null, null)
        .ContinueWith(t =>
        {
            if (t.IsCompletedSuccessfully)
            {

                var failureItems = t.Result.Content.Where(p => p.Value != Unit.RuntimeValue.Models.DataQuality.Good).ToList();

                List<string> msgs = new List<string>();
                foreach (var item in failureItems)
                {
                    var map = writeRequest.First(p => p.Key == item.Key);
                    msgs.Add($"[Key:{map.Key} Value:{map.Value} Reason:{item.Value}]");

                    // The loop walks failureItems, a list built by ToList, so removing from
                    // writeRequest does not alter the sequence being enumerated.
                    writeRequest.Remove(map.Key);
                }

                if (msgs.Any())
                {
                    string msg = "批量写变量存在失败项：" + string.Join('\n', msgs);
                    _logger.LogError(msg);
                }

            }
            else
            {
                _logger.LogError(t.Exception, "批量写变量失败：" + string.Join(',', writeRequest.Keys));
                writeRequest.Clear();
            }
        }).Wait();

        return writeRequest;
    }
}
