/*
 * A message that travels through the pipeline, carrying its source's ID and type plus a trail of
 * steps keyed by node ID. Each part calls AddProcessFlowInfo when it receives the message, then
 * one UpdateProcessFlowInfo overload with its payload or its error. GetFlowDynamicParamMap later
 * merges every step's payload into one map.
 */
using TALDAREN.Framework.DataPipline.Abstractions;

namespace TALDAREN.Framework.DataPipline.Models
{
    public class DataMessage
    {
        /// <summary>
        /// Keyed by node ID, so a node appears at most once in the trail.
        /// </summary>
        private readonly Dictionary<string, ProcessFlowInfo> _processFlowInfos = new Dictionary<string, ProcessFlowInfo>();

        public string ID { get; set; } = Guid.NewGuid().ToString("N");

        public DataSourceConfig? DataSourceConfig { get; set; }

        public DateTime CreateTime { get; } = DateTime.Now;

        public List<ProcessFlowInfo>? ProcessFlowInfos
        {
            get
            {
                if (_processFlowInfos.Count != 0)
                {
                    // Returns a new list on each call, but the ProcessFlowInfo objects are shared
                    // with the message; an empty trail reads as null, not as an empty list.
                    return _processFlowInfos.Values.ToList();
                }
                return null;
            }
            set
            {
                value.ForEach(delegate (ProcessFlowInfo p)
                {
                    // Dictionary.Add throws on a repeated or null NodeID, so entries set here must
                    // have distinct IDs.
                    _processFlowInfos.Add(p.NodeID, p);
                });
            }
        }

        public DataMessage(IDataPipelinePartsConfig dataSourceConfig)
        {
            ID = Guid.NewGuid().ToString("N");
            DataSourceConfig = new DataSourceConfig
            {
                ID = dataSourceConfig.ID,
                Type = dataSourceConfig.Type,
            };
        }

        public DataMessage(string dataSourceConfigID, string dataSourceConfigType)
        {
            ID = Guid.NewGuid().ToString("N");
            DataSourceConfig = new DataSourceConfig
            {
                ID = dataSourceConfigID,
                Type = dataSourceConfigType,
            };
        }

        public DataMessage()
        {
        }

        public void AddProcessFlowInfo(IDataPipelineParts processingUnit)
        {
            // Only the first call for a node records it, and repeats keep the original step. The
            // initializer runs before insertion, so StepIndex is the prior count and FNodeID is
            // the current last node. For example, a source S gets step 0 with no FNodeID, and the
            // next unit gets step 1 with FNodeID S.
            if (!_processFlowInfos.ContainsKey(processingUnit.ID))
            {
                _processFlowInfos[processingUnit.ID] = new ProcessFlowInfo
                {
                    NodeType = processingUnit.NodeType.ToString(),
                    NodeID = processingUnit.ID,
                    FNodeID = FindLastProcessFlowInfo()?.NodeID,
                    StepIndex = _processFlowInfos.Count,
                    AcceptTime = DateTime.Now
                };
            }
        }

        public void UpdateProcessFlowInfo(IDataPipelineParts processingUnit, ProcessFlowPayload payload, bool isBreak = false)
        {
            // Does nothing for a node that was never added.
            if (_processFlowInfos.ContainsKey(processingUnit.ID))
            {
                _processFlowInfos[processingUnit.ID].CompleteTime = DateTime.Now;
                _processFlowInfos[processingUnit.ID].Payload = payload;
                _processFlowInfos[processingUnit.ID].IsBreak = isBreak;
            }
        }

        public void UpdateProcessFlowInfo(IDataPipelineParts processingUnit, Exception errorInfo)
        {
            if (_processFlowInfos.ContainsKey(processingUnit.ID))
            {
                _processFlowInfos[processingUnit.ID].CompleteTime = DateTime.Now;
                _processFlowInfos[processingUnit.ID].IsError = true;
                _processFlowInfos[processingUnit.ID].ErrorInfo = errorInfo;
            }
        }

        public Dictionary<string, object> GetFlowDynamicParamMap()
        {
            Dictionary<string, object> allProperty = new Dictionary<string, object>();
            // On a key clash the later step overwrites the earlier one, in dictionary enumeration
            // order rather than by StepIndex. A null payload is skipped, but a non-null payload
            // needs non-null Data.
            _processFlowInfos.Values.ToList().ForEach(delegate (ProcessFlowInfo item)
            {
                ProcessFlowPayload payload = item.Payload;
                if (payload != null)
                {
                    payload.Data.ToList().ForEach(delegate (KeyValuePair<string, object> rawKV)
                    {
                        allProperty[rawKV.Key] = rawKV.Value;
                    });
                }
            });
            return allProperty;
        }

        private ProcessFlowInfo? FindLastProcessFlowInfo()
        {
            // The highest StepIndex wins, and the result is null when no step exists yet.
            return _processFlowInfos.Values.OrderBy((ProcessFlowInfo p) => p.StepIndex).LastOrDefault();
        }
    }
}
