/*
 * Metadata record whose field list holds SIOTMetadataFieldInfo entries; the list may be null.
 */
using System.Collections.Generic;

namespace TALDAREN.Framework.DataPipline.Models.Metadata
{
    public class SIOTMetadataInfo : MetadataBasicInfo
    {
        public List<SIOTMetadataFieldInfo>? MetadataFieldInfos { get; set; }
    }
}
