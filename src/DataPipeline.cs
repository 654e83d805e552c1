/*
 * Holds an ordered list of pipeline parts together with the Autofac lifetime scope they were
 * resolved from, and starts, stops and inspects them as one unit. Start runs the parts that
 * implement IRunningControl from last to first. Stop runs them from first to last and then
 * disposes the scope. CurrentDebugInfo builds one record per part, unwrapping a decorator to reach
 * its config and adding the queue length when the part caches a queue. DataPipelineEvent is the
 * message that carries a topic and a batch of DataMessage items between publishers and
 * subscribers.
 */
using System.Diagnostics.CodeAnalysis;
using TALDAREN.Framework.DataPipline.Abstractions;
using TALDAREN.Framework.DataPipline.Models;
using Autofac;

namespace TALDAREN.Framework.DataPipline;

/// <summary>
/// 数据管道
/// </summary>
public class DataPipeline : IRunningControl
{
    /// <summary>
    /// The caller's list is stored by reference, so later changes the caller makes to it show
    /// through DataPipelineParts, Start, Stop and CurrentDebugInfo.
    /// </summary>
    private readonly List<IDataPipelineParts> _dataPipelineParts;
    /// <summary>
    /// This scope belongs to the pipeline, and Stop disposes it once every part has been stopped.
    /// </summary>
    private readonly ILifetimeScope _currentScope;

    /// <summary>
    /// 当前管道所有组件
    /// </summary>
    public IReadOnlyCollection<IDataPipelineParts> DataPipelineParts => _dataPipelineParts.AsReadOnly();

    /// <summary>
    /// 构建一个新的数据管道
    /// </summary>
    /// <param name="dataPipelineParts">管道关联组件</param>
    /// <param name="currentScope">Autofac当前上下文服务范围</param>
    public DataPipeline(List<IDataPipelineParts> dataPipelineParts, ILifetimeScope currentScope)
    {
        _dataPipelineParts = dataPipelineParts ?? throw new ArgumentNullException(nameof(dataPipelineParts));
        _currentScope = currentScope ?? throw new ArgumentNullException(nameof(currentScope));
    }

    /// <summary>
    /// 开始管道操作
    /// </summary>
    public void Start() => Enumerable.Reverse(_dataPipelineParts).ToList().ForEach(p => (p as IRunningControl)?.Start()); // 从数据池往前启动，组件先订阅再由前一组件发布

    /// <summary>
    /// 停止管道操作
    /// </summary>
    public void Stop()
    {
        // Parts that do not implement IRunningControl are skipped by the null-conditional call.
        _dataPipelineParts.ForEach(p => (p as IRunningControl)?.Stop());
        // The scope is disposed only after the parts stop, so instances it owns are released while
        // nothing is still running on them.
        _currentScope.Dispose();
    }

    /// <summary>
    /// 获取调试用信息
    /// </summary>
    public List<PipelineDebugInfo> CurrentDebugInfo() => _dataPipelineParts.Select(p =>
                      {
                          // Stays null when the part is neither a typed part nor a decorator, and
                          // Conifg is then reported as null.
                          IDataPipelineParts<IDataPipelinePartsConfig>? cp = null;

                          if (p is IDataPipelineParts<IDataPipelinePartsConfig> parts)
                          {
                              cp = parts;
                          }
                          else if (p is IPipelinePartsDecorator decorator)
                          {
                              cp = decorator.Inner;
                          }

                          // The queue check is made on the outer object p, not on a decorator's
                          // Inner, so only the wrapper's own IQueueCacheable support counts.
                          if (p is IQueueCacheable cacheable)
                          {
                              return new PipelineDebugInfo {PartsID = p.ID, IsQueuecaCheable = true, QueueLength = cacheable.CurrentQueueLength, Conifg = cp?.Config};
                          }

                          return new PipelineDebugInfo {PartsID = p.ID, IsQueuecaCheable = false, Conifg = cp?.Config};
                      })
                      .ToList();
}

public record DataPipelineEvent : EventBus.Events.IntegrationEvent
{
    public string Topic { get; set; }

    public List<DataMessage> DataMessages { get; set; }


    /// <summary>
    /// Leaves Topic and DataMessages null.
    /// </summary>
    public DataPipelineEvent()
    {
    }


    public DataPipelineEvent(string topic, List<DataMessage> messages)
    {
        this.Topic = topic;
        this.DataMessages = messages;
    }
}
