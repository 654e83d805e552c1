/*
 * Holds the settings for SIOTWriteDataProcessingUnit: a map from variable names to the flow
 * parameter keys that supply their values. A null map becomes an empty one, in which case the unit
 * writes nothing.
 */
using TALDAREN.Framework.DataPipline.Abstractions;

namespace TALDAREN.Framework.DataPipline.DataProcessingUnitImpl;


public class SIOTWriteDataProcessingUnitConfig : IDataProcessingUnitConfig
{
    public SIOTWriteDataProcessingUnitConfig(string id, Dictionary<string, string> variableNameDataKeyMap)
    {
        this.ID = id;
        this.VariableNameDataKeyMap = variableNameDataKeyMap ?? new Dictionary<string, string>();
    }

    public string ID { get; set; }

    public string Type => "SIOTWrite";

    public string GroupName { get; set; }

    public Type HandlerType => typeof(SIOTWriteDataProcessingUnit);

    public void Check()
    {

    }

    public Dictionary<string, string> VariableNameDataKeyMap { get; set; }
}
