/*
 * One step of a message's route as DataMessage fills it: node type and ID, the previous node's ID
 * in FNodeID, step order, accept and complete times, payload, and break or error flags.
 */
using System;

namespace TALDAREN.Framework.DataPipline.Models
{
    public class ProcessFlowInfo
    {
        public string? NodeType { get; set; }

        public string? NodeID { get; set; }

        public string? FNodeID { get; set; }

        public int StepIndex { get; set; }

        public DateTime AcceptTime { get; set; }

        public DateTime CompleteTime { get; set; }

        public ProcessFlowPayload? Payload { get; set; }

        public bool IsBreak { get; set; }

        public bool IsError { get; set; }

        public object? ErrorInfo { get; set; }
    }
}
