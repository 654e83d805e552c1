/*
 * Loads the list of formula-function descriptions from an xlsx file under the application base
 * directory on the first read of MethodDescriptions. The result is cached for the life of the
 * instance, and later changes to the file are not picked up.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using MiniExcelLibs;
using MiniExcelLibs.Attributes;

namespace TALDAREN.Framework.DataPipline;

/// <summary>
/// 处理函数描述服务
/// </summary>
public class ProcessingMethodDescriptionService
{
    /// <summary>
    /// Lazy in its default thread-safe mode runs the loader only once, even when several threads
    /// read it first at the same time. If the loader throws, that exception is cached and thrown
    /// again on every later read.
    /// </summary>
    private readonly Lazy<List<MethodDescription>> _lazyData;

    public ProcessingMethodDescriptionService()
    {
        _lazyData = new Lazy<List<MethodDescription>>(() =>
                                                      {
                                                          using var ms = new MemoryStream();
                                                          var       f  = Path.Combine(AppContext.BaseDirectory, "DataProcessingUnitImpl", "ProcessingMethods", "公式编辑器函数清单.xlsx");
                                                          using var fs = File.OpenRead(f);
                                                          fs.CopyTo(ms);
                                                          // Rewound because CopyTo leaves the position at the
                                                          // end, and the query reads from the current
                                                          // position.
                                                          ms.Seek(0, SeekOrigin.Begin);

                                                          // Keeps a row only when its 禁用 cell is exactly
                                                          // "FALSE", so "false", "TRUE" and an empty cell are
                                                          // all left out.
                                                          var descriptions = MiniExcel.Query<MethodDescription>(ms).Where(p => p.IsDisable == "FALSE").ToList();
                                                          // A blank cell gives an empty list. A cell holding
                                                          // "a\nb" gives ["a", "b"].
                                                          descriptions.ForEach(p => { p.IncompatibleTags = p.IncompatibleTagsString == null ? new List<string>() : p.IncompatibleTagsString.Split('\n').ToList(); });
                                                          return descriptions;
                                                      });
    }

    public List<MethodDescription> MethodDescriptions => _lazyData.Value;
}
