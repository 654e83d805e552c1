/*
 * Parses XML text carried in each message into a flat dictionary keyed by dotted element paths,
 * and stores that dictionary as the unit's payload on the message. For each message, Process looks
 * up the configured input key and parses the string with ParseXMLToPathValueDictionary. That
 * method walks the tree recursively through ParseXmlNode and JoinPrefix. A failure on one message
 * is logged as a warning and does not stop the others.
 */
using TALDAREN.Framework.DataPipline.Abstractions;
using TALDAREN.Framework.DataPipline.Models;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace TALDAREN.Framework.DataPipline.DataProcessingUnitImpl
{
    public class XMLParseProcessingUnit : DataProcessingUnitBase<XMLParseProcessingUnitConfig>
    {
        private readonly ILogger<XMLParseProcessingUnit> _logger;

        protected override void Process(List<DataMessage> messages)
        {
            messages.ForEach(p =>
            {
                var xmlValue = string.Empty;
                try
                {
                    // A missing key or a non-string value only logs a warning, and the message
                    // gets no payload from this unit.
                    if (p.GetFlowDynamicParamMap().TryGetValue(base.Config.InputDataKey, out var inputVal) && inputVal is string text)
                    {
                        xmlValue = text;
                        var outputVal = ParseXMLToPathValueDictionary(xmlValue);
                        p.UpdateProcessFlowInfo(this, new ProcessFlowPayload() { Data = outputVal });
                    }
                    else
                    {
                        _logger.LogWarning($"未能在flowParamMap中找到键为{base.Config.InputDataKey}的字符串对象");
                    }
                }
                catch (System.Exception ex)
                {
                    _logger.LogWarning(ex, $"XML解析发生异常，xmlValue：{xmlValue}");
                    // Ends only this message's lambda, so ForEach moves on and Handle sees no
                    // exception. A parse failure is therefore not recorded as error flow info.
                    return;
                }
            });
        }

        public override void Configure(List<IDataPipelineParts> parentPipeline)
        {
        }

        public XMLParseProcessingUnit(XMLParseProcessingUnitConfig config, ILogger<XMLParseProcessingUnit> logger) : base(config)
        {
            _logger = logger ?? throw new System.ArgumentNullException(nameof(logger));
        }

        /// <summary>
        /// 解析XML为数据
        /// </summary>
        /// <param name="xmlValue"></param>
        /// <returns></returns>
        private IDictionary<string, object> ParseXMLToPathValueDictionary(string xmlValue)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlValue);
            Dictionary<string, object> dicts = new Dictionary<string, object>();

            // The root element's name starts every key. For example, <a><b>1</b></a> yields
            // {"a.b": "1"}.
            ParseXmlNode(doc.DocumentElement, doc.DocumentElement.Name, dicts);

            return dicts;
        }

        /// <summary>
        /// 递归解析XmlNode转换为 存储数据字典
        /// </summary>
        /// <param name="node"></param>
        /// <param name="prefix"></param>
        /// <param name="dict"></param>
        public void ParseXmlNode(XmlNode node, string prefix, Dictionary<string, object> dict)
        {
            if (node.Attributes != null)
            {
                foreach (XmlAttribute attribute in node.Attributes)
                {
                    var key = JoinPrefix(prefix, attribute.Name, true);
                    // Attributes become child keys of their element; for example, <a id="x"/>
                    // gives "a.id". Dictionary.Add throws on a repeated key, such as an attribute
                    // and a child element with the same name, and that fails the whole message.
                    dict.Add(key, attribute.Value);
                }
            }

            if (node.HasChildNodes)
            {
                // Groups children by name so that repeated names can be indexed. Text nodes all
                // share the name #text.
                var childNodes = node.ChildNodes.Cast<XmlNode>()
                   .GroupBy(n => n.Name)
                   .ToDictionary(g => g.Key, g => g.ToList());


                foreach (var key in childNodes.Keys)//处理相同名称的子元素
                {
                    var sameNameNodes = childNodes[key];
                    for (var i = 0; i < sameNameNodes.Count; i++)
                    {
                        if (sameNameNodes[i].HasChildNodes || sameNameNodes[i].NodeType is XmlNodeType.Element or XmlNodeType.Comment)
                        {
                            // Repeated names get a zero-based index, so two <b> elements under <a>
                            // give a.b[0] and a.b[1], while a single child keeps a.b. Comment
                            // nodes also take this branch and become a.#comment.
                            var nextPrefix = sameNameNodes.Count > 1 ? JoinPrefix(prefix, $"{sameNameNodes[i].Name}[{i}]", true) : JoinPrefix(prefix, sameNameNodes[i].Name ?? "", true);
                            ParseXmlNode(sameNameNodes[i], nextPrefix, dict);
                        }
                        else
                        {
                            // Text and other leaf nodes keep the parent's prefix, so their text is
                            // stored as the parent element's value.
                            ParseXmlNode(sameNameNodes[i], prefix, dict);
                        }
                    }


                }
            }

            else
            {
                // A leaf stores its InnerText. An empty element such as <c/> under <a> gives "a.c"
                // = "".
                dict.Add(prefix, node.InnerText);
            }


        }

        /// <summary>
        /// 连接拼接前缀 
        /// </summary>
        /// <param name="prefix"></param>
        /// <param name="name"></param>
        /// <param name="needDot"></param>
        /// <returns></returns>
        private string JoinPrefix(string prefix, string name, bool needDot = true)
        {
            // Joins with a dot unless the prefix is null or empty, in which case the name is
            // returned alone.
            if (needDot)
            {
                if (!string.IsNullOrEmpty(prefix))
                {
                    return prefix + "." + name;
                }
                else
                {
                    return name;
                }
            }

            else
            {
                if (!string.IsNullOrEmpty(prefix))
                {
                    return prefix + name;
                }
                else
                {
                    return name;
                }
            }


        }

    }
}
