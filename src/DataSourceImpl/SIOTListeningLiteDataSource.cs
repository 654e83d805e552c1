/*
 * Publishes a data message each time one of a fixed set of tags changes in the variable cache,
 * with no expression or schedule. The constructor drops tags the query service does not know.
 * Start subscribes to the cache's TagChanged event and runs the handler once with a synthetic
 * change of the first tag, and Stop unsubscribes. Each message carries only the changed tag's name
 * under the shared ChangedTagName key.
 */
using TALDAREN.Framework.DataPipline.Abstractions;
using TALDAREN.Framework.DataPipline.Models;
using TALDAREN.Framework.DataPipline.Models.Metadata;
using TALDAREN.Unit.RuntimeValue.Abstractions;
using TALDAREN.Unit.Variable.Abstractions;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using TALDAREN.EventBus;
using WELDEREX.Threading;

namespace TALDAREN.Framework.DataPipline.DataSourceImpl;

/// <summary>
/// 监听数据触发数据源，内存数据源
/// </summary>
public class SIOTListeningLiteDataSource : DynamicExpressoDataSource<SIOTListeningLiteDataSourceConfig>, IRunningControl
{
    #region Initialization

    private readonly IVariableDataCache _dataCache;
    private readonly ILogger _logger;
    private readonly IVariableQueryService _variableQueryService;

    public override void Configure(List<IDataPipelineParts> parentPipeline)
    {
    }

    public SIOTListeningLiteDataSource(SIOTListeningLiteDataSourceConfig config, PubSubClient pubSubClient, IVariableDataCache dataCache, IVariableQueryService variableQueryService)
        : base(config, pubSubClient)
    {
        this._dataCache = dataCache;
        this._logger = ApplicationLogging.CreateLogger(this.GetType().FullName);
        this._variableQueryService = variableQueryService ?? throw new ArgumentNullException(nameof(variableQueryService));
        // Replaces the config's list with the known tags only, each check blocking on the async
        // query; every later method reads this filtered list.
        Config.Variables = Config.Variables.Where(x => _variableQueryService.CheckTagNameExistAsync(x).GetAwaiter().GetResult()).ToArray();
    }

    #endregion Initialization

    #region Listening

    /// <summary>
    /// 监听
    /// </summary>
    private void AddListen()
    {
        if (Config.Variables.Length > 0)
        {
            this._dataCache.TagChanged += OnTagValueChanged;
            // A synthetic change of the first tag, carrying no values, makes Start publish one
            // message at once.
            OnTagValueChanged(this, new TagChangedEventArgs(new[] { new TagValueChanged(Config.Variables.First(), null, null) }, null, DateTime.Now, null));
        }
    }

    /// <summary>
    /// 取消监听
    /// </summary>
    private void CancelListen()
    {
        // Same length test as AddListen, so a handler is only removed when one was added.
        if (Config.Variables.Length > 0)
        {
            this._dataCache.TagChanged -= OnTagValueChanged;
        }
    }

    #endregion Listening

    private void OnTagValueChanged(object sender, TagChangedEventArgs e)
    {
        try
        {
            foreach (var tagValue in e.Changeds)
            {
                // Each matching tag in a batch publishes its own message; tags outside the list
                // are ignored.
                if (Config.Variables.Contains(tagValue.Name))
                {
                    var message = GetDataMessage(tagValue);
                    if (this._logger.IsEnabled(LogLevel.Trace))
                    {
                        this._logger.LogTrace($"【{this.ID}】Invoked," + message.ToJsonString());
                    }
                    PublishDataMessage(message);
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and not rethrown; tags later in the same batch are skipped.
            this._logger.LogWarning(ex, "OnTagValueChanged throw error");
        }
    }

    #region GetDataMessage

    private DataMessage GetDataMessage(TagValueChanged raw)
    {
        var message = new DataMessage(Config);
        message.AddProcessFlowInfo(this);
        var payload = new ProcessFlowPayload();
        // Only the tag name is sent, never its value.
        payload.Data.Add(SIOTListeningDataSource.ChangedTagName, raw?.Name);
        message.UpdateProcessFlowInfo(this, payload);
        return message;
    }

    #endregion GetDataMessage

    #region IRunningControl

    public void Start()
    {
        AddListen();
    }

    public void Stop()
    {
        CancelListen();
    }

    #endregion IRunningControl
}

public class SIOTListeningLiteDataSourceConfig : IDataSourceConfig
{
    /// <summary>
    /// A null variables array is rejected here; the data source later replaces it with the filtered
    /// list.
    /// </summary>
    public SIOTListeningLiteDataSourceConfig(string id, string[] variables)
    {
        this.ID = id;
        Variables = variables ?? throw new ArgumentNullException(nameof(variables));
    }
    /// <summary>
    /// 唯一KEY
    /// </summary>
    public string ID { get; set; }

    /// <summary>
    /// 类型
    /// </summary>
    public string Type => "SIOTListening";

    /// <summary>
    /// 类型
    /// </summary>
    public Type HandlerType => typeof(SIOTListeningLiteDataSource);

    /// <summary>
    /// 验证设置
    /// </summary>
    public void Check()
    {
    }

    /// <summary>
    /// 监听的标签
    /// </summary>
    public string[] Variables { get; set; }
}
