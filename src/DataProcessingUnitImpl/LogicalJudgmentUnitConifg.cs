/*
 * Configuration for LogicalJudgmentUnit: the boolean expression, an optional output variable,
 * whether a false result stops the message, and an optional share key.
 */
namespace TALDAREN.Framework.DataPipline.DataProcessingUnitImpl
{
    using System;

    /// <summary>
    /// 逻辑判断单元配置
    /// </summary>
    public class LogicalJudgmentUnitConifg : DynamicExpressoDataProcessingUnitConfig
    {
        /// <summary>
        /// With the defaults there is no extra output variable, a false result stops the message,
        /// and an empty share key becomes a GUID, so no previous values are shared.
        /// </summary>
        public LogicalJudgmentUnitConifg(string id, string expression,string outputFlowVariableName="", bool isCalculationOnly = false, string lastValueShareKey = "") : base(lastValueShareKey)
        {
            ID = id;
            Expression = expression;
            OutputFlowVariableName = outputFlowVariableName;
            // When true, the result is still written but a false value no longer marks the message
            // to stop.
            IsCalculationOnly = isCalculationOnly;
        }
        /// <summary>
        /// 单元的ID
        /// </summary>
        public override string ID { get; set; }
        /// <summary>
        /// 单元的类型
        /// </summary>
        public override string Type => "LogicalJudgment";
        /// <summary>
        /// 单元的分组名称
        /// </summary>
        public override string GroupName { get; set; }

        /// <summary>
        /// Points the pipeline at LogicalJudgmentUnit as the handler for this config.
        /// </summary>
        public override Type HandlerType => typeof(LogicalJudgmentUnit);

        /// <summary>
        /// No validation is performed, so a bad expression only fails when a message is evaluated.
        /// </summary>
        public override void Check()
        {
        }

        /// <summary>
        /// 表达式
        /// </summary>
        public string Expression { get; set; }
        /// <summary>
        /// 流程中输出变量名称
        /// </summary>
        public string OutputFlowVariableName { get; set; }

        /// <summary>
        /// 是否仅仅计算（默认为 false 计算结果为 false 时后此单元处理完后面的处理单元都不产生）
        /// </summary>
        public bool IsCalculationOnly { get; set; }
    }
}
