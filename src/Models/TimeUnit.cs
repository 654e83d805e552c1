namespace TALDAREN.Framework.DataPipline.Models
{
    /// <summary>
    /// 时间单位
    /// </summary>
    public enum TimeUnit
    {
        /// <summary>
        /// 未设置
        /// </summary>
        Unknow = 0,
        /// <summary>
        /// 秒
        /// </summary>
        秒 = 1,
        /// <summary>
        /// 分
        /// </summary>
        分 = 2,
        /// <summary>
        /// 时
        /// </summary>
        时 = 3,
        /// <summary>
        /// 日
        /// </summary>
        日 = 4,
        /// <summary>
        /// 月
        /// </summary>
        月 = 5,
        /// <summary>
        /// 年
        /// </summary>
        年 = 6
    }
}
