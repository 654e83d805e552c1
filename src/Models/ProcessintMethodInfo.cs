/*
 * Describes a method by name and text description, with its parameters as ProcessintParamterInfo
 * entries.
 */
using System.Collections.Generic;

namespace TALDAREN.Framework.DataPipline.Models
{
    public class ProcessintMethodInfo
    {
        public string Name { get; set; }

        public string Descript { get; set; }

        public List<ProcessintParamterInfo> Paramters { get; set; }
    }
}
