namespace TALDAREN.Framework.DataPipline.Const
{
    /// <summary>
    /// Values differ from member names, mostly by a "DataKey" suffix, so nameof on a member does
    /// not give its key. Always reference the constant itself.
    /// </summary>
    public static class SpecialCaseConst
    {
        /// <summary>
        /// 警报表格是否完成
        /// </summary>
        public const string IsAlarmTableComplete = "IsAlarmTableCompleteDataKey";

        /// <summary>
        /// 数据是否聚合
        /// </summary>
        public const string IsDataAggregation = "IsDataAggregationDataKey";

        /// <summary>
        /// 逻辑判断结果
        /// </summary>
        public const string LogicalJudgmentResult = "LogicalJudgmentResultDataKey";

        /// <summary>
        /// 写入结果
        /// </summary>
        public const string WrittenResultMapDataKey = "WrittenResultMapDataKey";

        /// <summary>
        /// 提取时间
        /// </summary>
        public const string SITOExtractionTimeKey = "SITOExtractionTimeKey";
    }
}
