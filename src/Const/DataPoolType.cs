/*
 * Names of data pool kinds, held as string constants rather than an enum.
 */
namespace TALDAREN.Framework.DataPipline.Const
{
    /// <summary>
    /// 数据池类型常量
    /// </summary>
    public static class DataPoolType
    {
        public const string Demo = "Demo";
        public const string Empty = "Empty";
    }
}
