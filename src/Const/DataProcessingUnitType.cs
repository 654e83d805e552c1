/*
 * String names for each kind of data processing unit, from Demo through JSON and XML parsing.
 * Because they are const, their values are copied into calling assemblies at build time, so
 * changing a value requires rebuilding those callers.
 */
namespace TALDAREN.Framework.DataPipline.Const
{
    /// <summary>
    /// 数据处理单元类型常量
    /// </summary>
    public static class DataProcessingUnitType
    {
        public const string Demo = "Demo";

        public const string Environment = "Environment";

        public const string LogicalJudgment = "LogicalJudgment";

        public const string FormulaCalculation = "FormulaCalculation";

        public const string ChangeEdgeJudgment = "ChangeEdgeJudgment";

        public const string SIOTExtraction = "SIOTExtraction";

        public const string SIOTWrite = "SIOTWrite";

        public const string JsonParse = "JsonParse";

        public const string XMLParse = "XMLParse";
    }
}
