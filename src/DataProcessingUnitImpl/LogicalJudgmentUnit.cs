/*
 * Evaluates a boolean expression on each message. The result is stored under
 * "LogicalJudgmentResultDataKey", and also under OutputFlowVariableName when that is set. A false
 * result marks the message to stop unless IsCalculationOnly is set. Booleans keep their type here.
 * An expression that throws still records the previous values, then propagates the exception.
 */
using TALDAREN.Framework.DataPipline.Abstractions;
using TALDAREN.Framework.DataPipline.DataProcessingUnitImpl;
using TALDAREN.Framework.DataPipline.Models;
using TALDAREN.Framework.DataPipline.Services;
using System.Collections.Generic;
using System.Linq;

namespace TALDAREN.Framework.DataPipline.DataProcessingUnitImpl
{
    /// <summary>
    /// 逻辑判断单元
    /// </summary>
    public class LogicalJudgmentUnit : DynamicExpressoDataProcessingUnit<LogicalJudgmentUnitConifg>
    {
        protected override void Process(List<DataMessage> messages)
        {

            // Held for the whole batch so units sharing the key see a consistent previous map.
            lock (_lastValueShareLocker)
            {
                // 以下变量名与写出的表达式变量名相同设置为解释器的全局变量
                messages.ForEach(p =>
                {

                    var dataMap = p.GetFlowDynamicParamMap();
                    dataMap.ToList().ForEach(kv => SetExpressionVariable(kv.Key, kv.Value));

                    _lastFlowDynamicParamMap?.ToList().ForEach(kv => SetExpressionPreVariable(kv.Key, kv.Value));


                    var exp = ReplaceExpression(Config.Expression);
                    bool result;
                    try
                    {
                        // Eval<bool> requires a boolean result, so a numeric or other result
                        // throws as well.
                        result = _interpreter.Eval<bool>(exp);
                    }
                    catch
                    {
                        // 表达式无法执行时也记录本次的值，下一条消息的PREVALUE、Change才有前值
                        _lastFlowDynamicParamMap = dataMap;
                        // The exception leaves ForEach, so the remaining messages in this batch
                        // are not processed.
                        throw;
                    }

                    // Stop only when the result is false and the unit is not set to calculate
                    // only.
                    bool isFalseStop = !Config.IsCalculationOnly && !result;

                    var payload = new ProcessFlowPayload();
                    payload.Data = new Dictionary<string, object>
                    {
                        {
                            "LogicalJudgmentResultDataKey",
                            result
                        }
                    };
                    // The output name is optional. The fixed key is always written.
                    if (!string.IsNullOrEmpty(Config.OutputFlowVariableName))
                    {
                        payload.Data.Add(Config.OutputFlowVariableName, result);
                    }

                    // isFalseStop is passed along with the payload.
                    p.UpdateProcessFlowInfo(this, payload, isFalseStop);

                    // The map is read again after the update, so it includes the result just
                    // written.
                    _lastFlowDynamicParamMap = p.GetFlowDynamicParamMap();
                });
            }
        }



        /// <summary>
        /// 配置父数据管道信息
        /// </summary>
        /// <param name="parentPipeline">父数据管道信息</param>
        public override void Configure(List<IDataPipelineParts> parentPipeline)
        {
        }

        public LogicalJudgmentUnit(LogicalJudgmentUnitConifg config, DynamicExpressResultLastValueShareCache shareCache) : base(config, shareCache)
        {
        }
    }
}
