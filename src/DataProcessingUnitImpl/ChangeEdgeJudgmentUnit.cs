/*
 * Turns a stream of boolean judgment results into edge signals: each message's latest logical
 * judgment result is compared with the value remembered from the previous message, and the unit
 * records whether the configured edge occurred. The remembered value is shared across all calls on
 * one instance, so results depend on message order. Unless calculation-only is set, a message with
 * no edge is marked as a break.
 */
using TALDAREN.Framework.DataPipline.Abstractions;
using TALDAREN.Framework.DataPipline.Models;
using System.Collections.Generic;
using System.Linq;



namespace TALDAREN.Framework.DataPipline.DataProcessingUnitImpl
{
    /// <summary>
    /// 变更判定
    /// </summary>
    public class ChangeEdgeJudgmentUnit : DataProcessingUnitBase<ChangeEdgeJudgmentUnitConfig>
    {
        /// <summary>
        /// Previous boolean seen by this instance; it is null only before the first message in
        /// Changed mode.
        /// </summary>
        private bool? _lastState;

        protected override void Process(List<DataMessage> messages)
        {
            messages.ForEach(p => Check(p));
        }

        public override void Configure(List<IDataPipelineParts> parentPipeline)
        {

        }

        /// <summary>
        /// Seeds the remembered value so the first message can count as an edge: null makes any
        /// first value a change, false makes a first true a Rising edge, and true makes a first
        /// false a Draping edge.
        /// </summary>
        public ChangeEdgeJudgmentUnit(ChangeEdgeJudgmentUnitConfig config) : base(config)
        {
            switch (config.Mode)
            {
                case EdgeJudgmentMode.Changed:
                    _lastState = null; break;
                case EdgeJudgmentMode.Rising:
                    _lastState = false; break;
                case EdgeJudgmentMode.Draping:
                    _lastState = true; break;
                default: break;
            }
        }

        private void Check(DataMessage message)
        {
            // Takes the last entry with that key, so a later result wins over an earlier one; Last
            // throws if no entry exists, and a non-bool value throws KeyNotFoundException.
            var lastFlowFromResult = message.GetFlowDynamicParamMap().Last(p => p.Key == "LogicalJudgmentResultDataKey");
            bool curState;
            if (lastFlowFromResult.Value is bool r)
                curState = r;
            else throw new KeyNotFoundException("LogicalJudgmentResultDataKey");

            var flag = false;
            // Example in Rising mode: inputs false, true, true, false give flags false, true,
            // false, false.
            switch (Config.Mode)
            {
                case EdgeJudgmentMode.Changed:
                    flag = _lastState != curState; break;
                case EdgeJudgmentMode.Rising:
                    flag = _lastState != curState && curState; break;
                case EdgeJudgmentMode.Draping:
                    flag = _lastState != curState && !curState; break;
            }
            var isBreak = !Config.IsCalculationOnly && !flag;
            var payload = new ProcessFlowPayload
            {
                Data = new Dictionary<string, object> { { "ChangeEdgeJudgmentResult", flag } }
            };
            message.UpdateProcessFlowInfo(this, payload, isBreak);
            // Stored only after the flag is computed, so each comparison uses the previous
            // message's value.
            _lastState = curState;
        }
    }
}
