/*
 * Configuration for FormulaCalculationUnit: the formula text, the flow variable that receives its
 * result, and an optional share key. The key defaults to empty, which the base turns into a new
 * GUID.
 */
namespace TALDAREN.Framework.DataPipline.DataProcessingUnitImpl
{
    using System;
    /// <summary>
    /// 公式计算单元配置
    /// </summary>
    public class FormulaCalculationUnitConfig : DynamicExpressoDataProcessingUnitConfig
    {
        /// <summary>
        /// Leaving lastValueShareKey empty gives this unit a previous-value map of its own. Pass
        /// the same key to several units so they share one.
        /// </summary>
        public FormulaCalculationUnitConfig(string id, string expression, string outputFlowVariableName,string lastValueShareKey="") : base(lastValueShareKey)
        {
            ID = id;
            Expression = expression;
            OutputFlowVariableName = outputFlowVariableName;
        }
        /// <summary>
        /// 单元的ID
        /// </summary>
        public override string ID { get; set; }
        /// <summary>
        /// 单元的类型
        /// </summary>
        public override string Type => "FormulaCalculation";
        /// <summary>
        /// 单元的分组名称
        /// </summary>
        public override string GroupName { get; set; }

        /// <summary>
        /// Points the pipeline at FormulaCalculationUnit as the handler for this config.
        /// </summary>
        public override Type HandlerType => typeof(FormulaCalculationUnit);

        /// <summary>
        /// No validation is performed, so an empty expression or output name is only found when
        /// evaluation runs.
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
    }
}
