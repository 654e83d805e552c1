/*
 * Maps a FieldDataType to the CLR type used for its values. Numeric maps to decimal and DateTime
 * to DateTime, both nullable by default. Text maps to string either way, and any other value maps
 * to null.
 */
using System;

namespace TALDAREN.Framework.DataPipline.Const
{ 
    public static class FieldDataTypeExtension
    {
        public static Type ToType(this FieldDataType type, bool nullable = true)
        {
            switch (type)
            {
                case FieldDataType.Numeric:
                    return nullable ? typeof(decimal?) : typeof(decimal);
                case FieldDataType.Text:
                    return typeof(string);
                case FieldDataType.DateTime:
                    return nullable ? typeof(DateTime?) : typeof(DateTime);
                default:
                    return null;
            }
        }
    }
}
