/*
 * Maps one row of the formula-function list from Excel by Chinese column headers, and to JSON by
 * the same names. IsDisable is kept as raw cell text. ProcessingMethodDescriptionService keeps
 * only rows whose text is "FALSE".
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using MiniExcelLibs;
using MiniExcelLibs.Attributes;

namespace TALDAREN.Framework.DataPipline;
public class MethodDescription
{
    /// <summary>
    /// 类别
    /// </summary>
    [ExcelColumnName("类别")]
    [JsonPropertyName("类别")]
    public string? Type { get; set; }

    /// <summary>
    /// 函数
    /// </summary>
    [ExcelColumnName("函数")]
    [JsonPropertyName("函数")]
    public string? FunctionName { get; set; }

    /// <summary>
    /// 是否禁用
    /// </summary>
    [ExcelColumnName("禁用")]
    [JsonPropertyName("禁用")]
    public string? IsDisable { get; set; }

    /// <summary>
    /// 用法
    /// </summary>
    [ExcelColumnName("用法")]
    [JsonPropertyName("用法")]
    public string? Usage { get; set; }

    /// <summary>
    /// 说明
    /// </summary>
    [ExcelColumnName("说明")]
    [JsonPropertyName("说明")]
    public string? FunctionDescription { get; set; }

    /// <summary>
    /// 参数
    /// </summary>
    [ExcelColumnName("参数")]
    [JsonPropertyName("参数")]
    public string? ParamDescription { get; set; }

    /// <summary>
    /// 示例
    /// </summary>
    [ExcelColumnName("示例")]
    [JsonPropertyName("示例")]
    public string? Example { get; set; }

    /// <summary>
    /// Raw multi-line cell text that is read from Excel but not written to JSON.
    /// ProcessingMethodDescriptionService splits it into IncompatibleTags.
    /// </summary>
    [ExcelColumnName("不适用范围")]
    [JsonIgnore]
    public string? IncompatibleTagsString { get; set; }

    /// <summary>
    /// Is never filled by MiniExcel itself. ProcessingMethodDescriptionService sets it after
    /// loading, using an empty list when the cell is blank.
    /// </summary>
    [JsonIgnore]
    public List<string>? IncompatibleTags { get; set; }
}
