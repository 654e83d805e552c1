using System.Text.Json;
using TALDAREN.Framework.DataPipline.Abstractions;
using TALDAREN.Framework.DataPipline.Const;
using TALDAREN.Framework.DataPipline.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TALDAREN.Framework.DataPipline;
using DynamicExpresso;
using TALDAREN.Framework.DataPipline.Models.Metadata;
using TALDAREN.EventBus;

namespace TALDAREN.Framework.DataPipline.DataProcessingUnitImpl
{
    public enum EdgeJudgmentMode
    {
        Changed = 0,
        Rising = 1,
        Draping = 2,
    }
}
