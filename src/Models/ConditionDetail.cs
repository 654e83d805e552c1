namespace TALDAREN.Framework.DataPipline.Models
{
    /// <summary>
    /// 触发源检测条件细则
    /// </summary>
    public enum ConditionDetail
    {
        /// <summary>
        /// 未设置
        /// </summary>
        Unknow = 0,
        /// <summary>
        /// 变真
        /// </summary>
        变真 = 1,
        /// <summary>
        /// 变假
        /// </summary>
        变假 = 2,
        /// <summary>
        /// 变化
        /// </summary>
        变化 = 3
    }
}
