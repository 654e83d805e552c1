/*
 * Metadata field data types; numbering starts at 1, so default 0 names none.
 */
using System;

namespace TALDAREN.Framework.DataPipline.Const
{
    /// <summary>
    /// 元数据字段数据类型
    /// </summary>
    public enum FieldDataType
    {
        DateTime = 1,
        Text = 2,
        Numeric = 3,
        Boolean = 4
    }
}
