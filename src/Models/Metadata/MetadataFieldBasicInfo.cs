/*
 * Describes one field: its name, its FieldDataType, whether it is a primary key or non-null, a
 * default value kept as text, and a description.
 */
using TALDAREN.Framework.DataPipline.Const;

namespace TALDAREN.Framework.DataPipline.Models.Metadata
{
    public class MetadataFieldBasicInfo
    {
        public string Name { get; set; }

        public FieldDataType Type { get; set; }

        public bool PrimaryKey { get; set; }

        public bool NotNull { get; set; }

        public string DefaultValue { get; set; }

        public string Description { get; set; }
    }
}
