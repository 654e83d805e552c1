namespace TALDAREN.Framework.DataPipline.DataProcessingUnitImpl
{
    /// <summary>
    /// 边沿判定模式
    /// </summary>
    public enum EdgeJudgmentMode
    {
        /// <summary>
        /// 变化
        /// </summary>
        Changed,
        /// <summary>
        /// 上升
        /// </summary>
        Rising = 1,
        /// <summary>
        /// 下降
        /// </summary>
        Draping = 2
    }
}
