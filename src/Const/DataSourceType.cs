/*
 * String names for the data source kinds: a demo source, two SIOT sources (listening and polling),
 * and peripherals.
 */
namespace TALDAREN.Framework.DataPipline.Const
{
    /// <summary>
    /// 数据源类型常量
    /// </summary>
    public static class DataSourceType
    {
        public const string Demo = "Demo";

        public const string SIOTListening = "SIOTListening";

        public const string SIOTPolling = "SIOTPolling";

        public const string Peripheral = "Peripheral";
    }
}
