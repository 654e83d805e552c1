/*
 * Holds the settings for the edge judgment unit: the edge mode and whether messages with no edge
 * still pass on. The type name is the handler class name with its trailing "Unit" removed.
 */
using TALDAREN.Framework.DataPipline.Abstractions;
using System;

namespace TALDAREN.Framework.DataPipline.DataProcessingUnitImpl
{
    public class ChangeEdgeJudgmentUnitConfig : IDataProcessingUnitConfig
    {
        public string ID { get; set; }
        public string Type => nameof(ChangeEdgeJudgmentUnit)[..^4];
        public string GroupName { get; set; }
        public Type HandlerType => typeof(ChangeEdgeJudgmentUnit);

        public void Check()
        {
        }

        public EdgeJudgmentMode Mode { get; set; }
        /// <summary>
        /// 仅计算
        /// true:不管判定结果是什么都会继续管道传输
        /// false:正常操作,单元判定为false的不会在管道中继续传递
        /// </summary>
        public bool IsCalculationOnly { get; set; }

        /// <summary>
        /// 边沿判定
        /// </summary>
        /// <param name="id">单元AliasName</param>
        /// <param name="mode">判定类型</param>
        /// <param name="isCalculationOnly">只计算,不触发管线</param>
        public ChangeEdgeJudgmentUnitConfig(string id, EdgeJudgmentMode mode = EdgeJudgmentMode.Rising, bool isCalculationOnly = false)
        {
            // By default the mode is Rising and messages with no edge break the flow.
            ID = id;
            Mode = mode;
            IsCalculationOnly = isCalculationOnly;
        }
    }
}
