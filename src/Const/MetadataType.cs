/*
 * Metadata kind names as string constants; SIOT is the only one.
 */
namespace TALDAREN.Framework.DataPipline.Const
{
    /// <summary>
    /// 元数据类型常量类
    /// </summary>
    public static class MetadataType
    {
        public const string SIOT = "SIOT";
    }
}
