/*
 * Describes one parameter by its name and a text description.
 */
namespace TALDAREN.Framework.DataPipline.Models
{
    public class ProcessintParamterInfo
    {
        public string Name { get; set; }

        public string Descript { get; set; }
    }
}
