/*
 * The source ID and type that DataMessage copies from a config.
 */
namespace TALDAREN.Framework.DataPipline.Models
{
    public class DataSourceConfig
    {
        public string? ID { get; set; }

        public string Type { get; set; } = null!;

        public DataSourceConfig()
        {
        }
    }
}
