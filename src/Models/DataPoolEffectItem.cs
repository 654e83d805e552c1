/*
 * Wraps one nullable key-to-object dictionary, New.
 */
using TALDAREN.Framework.DataPipline.Abstractions;

namespace TALDAREN.Framework.DataPipline.Models
{
    public class DataPoolEffectItem
    {
        public IDictionary<string, object>? New { get; set; }
    }
}
