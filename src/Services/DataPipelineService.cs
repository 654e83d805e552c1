/*
 * Keeps a registry of running pipelines under the key "type_id". InitPipeline swaps in and starts
 * a pipeline, and the Release methods stop pipelines and remove them. Every change to the registry
 * happens under one lock.
 */
using TALDAREN.Framework.DataPipline.Abstractions;
using TALDAREN.Framework.DataPipline.Builder;
using Microsoft.Extensions.Logging;

namespace TALDAREN.Framework.DataPipline.Services;

public class DataPipelineService
{
    private readonly DataPipelineFactory                 _dataPipelineFactory;
    /// <summary>
    /// Returns the live dictionary that the locked methods change, not a copy of it.
    /// </summary>
    public IReadOnlyDictionary<string, DataPipeline> DataPipeline => _dicDataPipeline;

    private readonly Dictionary<string, DataPipeline> _dicDataPipeline = new();
    /// <summary>
    /// A Monitor lock can be taken again by the same thread, so ReleasePipelineInner can lock
    /// inside callers that already hold it.
    /// </summary>
    private readonly object                          _locker          = new();

    public DataPipelineService(DataPipelineFactory dataPipelineFactory)
    {
        _dataPipelineFactory = dataPipelineFactory ?? throw new ArgumentNullException(nameof(dataPipelineFactory));
    }


    public void InitPipeline(string dataPipelineType, string id, DataPipeline dataPipelines)
    {
        lock (_locker)
        {
            var dicKey = WrapDataPipelineKey(dataPipelineType, id);

            // The old pipeline under the same key is stopped, and its scope disposed, before the
            // new one replaces it.
            if (_dicDataPipeline.TryGetValue(dicKey, out var pipe))
            {
                pipe.Stop();
            }

            _dicDataPipeline[dicKey] = dataPipelines;

            // Starts the pipeline before the tags are set, so parts run briefly without their Tag.
            _dicDataPipeline[dicKey].Start();

            _dicDataPipeline[dicKey].DataPipelineParts.ToList().ForEach(p =>
                                                                        {
                                                                            if (p is IPipelinePartsDecorator pp)
                                                                            {
                                                                                // Decorated parts record the registry key of the
                                                                                // pipeline they belong to.
                                                                                pp.Tag = dicKey;
                                                                            }
                                                                        });
        }
    }

    public void ReleasePipeline(string dataPipelineType, string id)
    {
        ReleasePipelineInner(WrapDataPipelineKey(dataPipelineType, id));
    }

    public void ReleasePipeline(string dataPipelineType)
    {
        lock (_locker)
        {
            // Matches every key with the prefix "type_". For type "A", this removes "A_1" and also
            // "A_B_2", which belongs to type "A_B".
            _dicDataPipeline.Keys.Where(p => p.StartsWith(WrapDataPipelineKey(dataPipelineType, string.Empty))).ToList().ForEach(ReleasePipelineInner);
        }
    }

    public void ReleaseAllPipeline()
    {
        lock (_locker)
        {
            // Takes a snapshot with ToList so that removing entries does not break the
            // enumeration.
            _dicDataPipeline.Keys.ToList().ForEach(ReleasePipelineInner);
        }
    }

    private void ReleasePipelineInner(string dicKey)
    {
        lock (_locker)
        {
            if (_dicDataPipeline.TryGetValue(dicKey, out var pipe))
            {
                pipe.Stop();
                _dicDataPipeline.Remove(dicKey);
            }
        }
    }

    /// <summary>
    /// For example, type "Etl" and id "42" give "Etl_42".
    /// </summary>
    private static string WrapDataPipelineKey(string dataPipelineType, string id) => $"{dataPipelineType}_{id}";
}
