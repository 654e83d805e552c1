/*
 * Holds a step's output map; Data starts as an empty dictionary.
 */
namespace TALDAREN.Framework.DataPipline.Models
{
    public class ProcessFlowPayload
    {
        public IDictionary<string, object> Data { get; set; } = new Dictionary<string, object>();
    }
}
