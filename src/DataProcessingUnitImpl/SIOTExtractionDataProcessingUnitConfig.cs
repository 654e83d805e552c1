/*
 * Holds the settings for SIOTExtractionDataProcessingUnit: the variable names to read and whether
 * each must have Good quality; Type and HandlerType tie this config to that unit.
 */
using TALDAREN.Framework.DataPipline.Abstractions;
using System.Diagnostics.CodeAnalysis;

namespace TALDAREN.Framework.DataPipline.DataProcessingUnitImpl
{
    public class SIOTExtractionDataProcessingUnitConfig : IDataProcessingUnitConfig
    {
        public SIOTExtractionDataProcessingUnitConfig(string id, string[] variables, bool isCheckDataQuality)
        {
            this.ID = id;
            // A null variable list throws ArgumentNullException, while id is stored unchecked and
            // GroupName is left unset.
            this.Variables = variables ?? throw new ArgumentNullException(nameof(variables));
            this.IsCheckDataQuality = isCheckDataQuality;
        }

        public string ID { get; set; }

        public string Type => "SIOTExtraction";

        public string GroupName { get; set; }


        public Type HandlerType => typeof(SIOTExtractionDataProcessingUnit);

        /// <summary>
        /// No validation is performed here.
        /// </summary>
        public void Check()
        {
        }


        /// <summary>
        /// Variables
        /// </summary>
        public string[] Variables { get; set; }

        /// <summary>
        /// 提取数据时检查数据质量DataQuality为DataQuality.Good
        /// </summary>
        public bool IsCheckDataQuality { get; set; }
    }
}
