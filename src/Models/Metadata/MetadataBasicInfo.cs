/*
 * Metadata record with an optional ID and Type string.
 */
namespace TALDAREN.Framework.DataPipline.Models.Metadata
{
    public class MetadataBasicInfo
    {
        public string? ID { get; set; }

        public string? Type { get; set; }
    }
}
