/*
 * Evaluates a configured formula on each message and writes the result under
 * OutputFlowVariableName. Booleans become 1 and 0, both as variables and as literals in the
 * expression, so they can take part in decimal arithmetic. A failed evaluation writes null under
 * the output name and logs a warning rather than throwing. After each message, its flow map
 * becomes the previous map for the next one, including in other units that share the key.
 */
using TALDAREN.Framework.DataPipline.Abstractions;
using TALDAREN.Framework.DataPipline.DataProcessingUnitImpl;
using TALDAREN.Framework.DataPipline.Models;
using TALDAREN.Framework.DataPipline.Services;
using Microsoft.Extensions.Logging;
using WELDEREX.Threading;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TALDAREN.Framework.DataPipline.DataProcessingUnitImpl
{
    /// <summary>
    /// 公式计算单元
    /// </summary>
    public class FormulaCalculationUnit : DynamicExpressoDataProcessingUnit<FormulaCalculationUnitConfig>
    {
        private readonly ILogger _logger;

        protected override void Process(List<DataMessage> messages)
        {

            // The lock covers the whole batch, so units sharing the key cannot interleave their
            // reads and writes of the previous map.
            lock (_lastValueShareLocker)
            {
                string exp = string.Empty;
                // 以下变量名与写出的表达式变量名相同设置为解释器的全局变量
                messages.ForEach(p =>
                {
                    var dataMap = p.GetFlowDynamicParamMap();
                    try
                    {

                        dataMap.ToList().ForEach(kv => SetExpressionVariable(kv.Key, kv.Value));

                        // While no previous map exists, this sets no PRE_ names.
                        _lastFlowDynamicParamMap?.ToList().ForEach(kv => SetExpressionPreVariable(kv.Key, kv.Value));
                        exp = ReplaceExpression(Config.Expression);
                        // Runs after ReplaceExpression, which itself emits no true or false words,
                        // so only literals written in the formula are turned into 1 or 0.
                        exp = ReplaceExpression_TrueFalse(exp);
                        var result = _interpreter.Eval(exp);
                        p.UpdateProcessFlowInfo(this, new ProcessFlowPayload() { Data = new Dictionary<string, object>() { { Config.OutputFlowVariableName, result } } });

                    }
                    catch (Exception e)
                    {
                        // The output key is still written, as null, so later units find it
                        // present.
                        p.UpdateProcessFlowInfo(this, new ProcessFlowPayload() { Data = new Dictionary<string, object>() { { Config.OutputFlowVariableName, null } } });

                        _logger.LogWarning(e, "Execute expression failed " + exp);
                    }

                    // Runs after both success and failure, so a message whose formula failed still
                    // serves as the previous value.
                    _lastFlowDynamicParamMap = p.GetFlowDynamicParamMap();
                });

            }
        }

        /// <summary>
        /// 设置解释器的变量值
        /// 布尔类型将被转换为0 1
        /// </summary>
        /// <param name="name">变量名称</param>
        /// <param name="value">变量值</param>
        protected override void SetExpressionVariable(string name, object? value)
        {
            // For example, true becomes the int 1. The base method then parses "1" and sets 1m, so
            // booleans reach the formula as decimal.
            if (value is bool b)
            {
                base.SetExpressionVariable(name, b?1:0);
            }
            else
            {
                base.SetExpressionVariable(name, value);
            }

        }

        /// <summary>
        /// 配置父数据管道信息
        /// </summary>
        /// <param name="parentPipeline">父数据管道信息</param>
        public override void Configure(List<IDataPipelineParts> parentPipeline)
        {
        }

        public FormulaCalculationUnit(FormulaCalculationUnitConfig config, DynamicExpressResultLastValueShareCache shareCache) : base(config, shareCache)
        {
            // The logger category is the runtime type's full name.
            _logger = ApplicationLogging.CreateLogger(GetType().FullName);
        }

        private string ReplaceExpression_TrueFalse(string expression)
        {
            // Word boundaries keep identifiers that merely contain true or false, such as
            // "istrue", unchanged.
            expression = System.Text.RegularExpressions.Regex.Replace(expression, @"\btrue\b", "1");
            expression = System.Text.RegularExpressions.Regex.Replace(expression, @"\bfalse\b", "0");
            return expression;
        }
    }
}
