/*
 * Snapshot record for one pipeline part: its ID, a queue length, a queue flag and its
 * configuration object.
 */
using TALDAREN.Framework.DataPipline.Abstractions;

namespace TALDAREN.Framework.DataPipline.Models
{
    public class PipelineDebugInfo
    {
        public string PartsID { get; set; }

        public bool IsQueuecaCheable { get; set; }

        public int QueueLength { get; set; }

        public IDataPipelinePartsConfig Conifg { get; set; }
    }
}
