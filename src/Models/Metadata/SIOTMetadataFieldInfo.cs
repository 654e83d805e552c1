/*
 * Extends field metadata with an optional VariableName string.
 */
namespace TALDAREN.Framework.DataPipline.Models.Metadata
{
    public class SIOTMetadataFieldInfo : MetadataFieldBasicInfo
    {
        public string? VariableName { get; set; }
    }
}
