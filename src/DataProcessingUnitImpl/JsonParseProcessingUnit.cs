/*
 * Flattens a JSON string held in each message into path-to-value entries and adds them to that
 * message. The string is read from the flow variable named by InputDataKey. Paths start at ROOT,
 * join property names with a dot, and append array indexes in brackets. For example,
 * {"a":{"b":[1,2]}} gives ROOT.a.b[0] = 1 and ROOT.a.b[1] = 2. A missing or non-string input, or a
 * parse error, is logged as a warning, and that message gets no new entries.
 */
using TALDAREN.Framework.DataPipline.Abstractions;
using TALDAREN.Framework.DataPipline.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace TALDAREN.Framework.DataPipline.DataProcessingUnitImpl
{
    /// <summary>
    /// Json解析处理单元
    /// </summary>
    public class JsonParseProcessingUnit : DataProcessingUnitBase<JsonParseProcessingUnitConfig>
    {
        /// <summary>
        /// 配置父数据管道信息
        /// </summary>
        /// <param name="parentPipeline">父数据管道信息</param>
        public override void Configure(List<IDataPipelineParts> parentPipeline)
        {
        }

        private readonly ILogger<JsonParseProcessingUnit> _logger;

        protected override void Process(List<DataMessage> messages)
        {
            messages.ForEach(p =>
            {

                var jsonValue = string.Empty;
                try
                {
                    // Both a missing key and a value that is not a string fall through to the
                    // warning.
                    if (p.GetFlowDynamicParamMap().TryGetValue(this.Config.InputDataKey, out var value) && value is string json)
                    {
                        jsonValue = json;
                        // The message is updated only after the whole string has parsed and
                        // flattened, so a parse error adds nothing to it.
                        var map = ParseJsonToPathValueDictionary(json);
                        p.UpdateProcessFlowInfo(this, new ProcessFlowPayload() { Data = map });
                    }
                    else
                    {
                        _logger.LogWarning("未能在flowParamMap中找到键为" + this.Config.InputDataKey + "的字符串对象");
                    }

                }
                catch (Exception e)
                {
                    // jsonValue stays empty if the failure happened before the input string was
                    // found.
                    _logger.LogWarning(e, "Json解析发生异常，jsonValue：" + jsonValue);
                }

            });

        }

        public JsonParseProcessingUnit(JsonParseProcessingUnitConfig config, ILogger<JsonParseProcessingUnit> logger) : base(config)
        {
            // The logger is required because every failure path reports through it.
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// 将JSON字符串解析为键值对字典，以路径格式表示对象和数组的结构
        /// </summary>
        /// <param name="json">JSON字符串</param>
        /// <returns>键值对字典，其中键为路径，值为相应的值</returns>
        public Dictionary<string, object> ParseJsonToPathValueDictionary(string json)
        {
            // 解析JSON字符串为JToken
            JToken root = JToken.Parse(json);

            // 创建一个字典用于保存路径和相应值的映射关系
            Dictionary<string, object> result = new Dictionary<string, object>();

            // 调用递归方法将JToken转换为字典
            JsonToDictionary(root, "ROOT", result);

            return result;
        }

        /// <summary>
        /// 递归将JToken转换为字典
        /// </summary>
        /// <param name="token">JSON中的JToken对象</param>
        /// <param name="prefix">路径前缀</param>
        /// <param name="dict">存储路径和值的字典</param>
        private void JsonToDictionary(JToken token, string prefix, Dictionary<string, object> dict)
        {
            // Object properties and array elements recurse. Anything else is treated as a leaf
            // value, so an empty object or empty array adds no entry.
            switch (token.Type)
            {
                // 如果JToken为对象
                case JTokenType.Object:
                    foreach (var child in token.Children<JProperty>())
                    {
                        // For example, under prefix "ROOT" a property "a" gives "ROOT.a".
                        var key = JoinPrefix(prefix, child.Name);
                        JsonToDictionary(child.Value, key, dict);
                    }
                    break;

                // 如果JToken为数组
                case JTokenType.Array:
                    // Indexes count from zero in document order.
                    var index = 0;
                    foreach (var child in token.Children())
                    {
                        // No dot before the index, so "ROOT.list" plus element 0 gives
                        // "ROOT.list[0]".
                        var key = JoinPrefix(prefix, $"[{index}]", false);
                        JsonToDictionary(child, key, dict);
                        index++;
                    }
                    break;

                // 如果JToken为值类型
                default:
                    // The raw value of the leaf is stored, which is null for a JSON null. A scalar
                    // root such as 5 gives ROOT = 5.
                    dict.Add(prefix, ((JValue)token).Value);
                    break;
            }
        }

        /// <summary>
        /// 连接路径前缀和属性名或数组索引
        /// </summary>
        /// <param name="prefix">路径前缀</param>
        /// <param name="name">属性名或数组索引</param>
        /// <returns>完整的路径</returns>
        private string JoinPrefix(string prefix, string name, bool needDot = true)
        {
            // The empty-prefix branches return name alone. In this class the prefix always starts
            // as "ROOT", so it is never empty.
            if (needDot)
            {
                return string.IsNullOrEmpty(prefix) ? name : prefix + "." + name;
            }
            else
            {
                return string.IsNullOrEmpty(prefix) ? name : prefix + name;
            }
        }
    }

}
