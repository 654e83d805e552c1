// 替身（stand-in）：代替厂商的线程库 WELDEREX.Threading，仅含本库调用的成员，按本库的调用方式编写。
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace WELDEREX.Threading;

/// <summary>
/// 全局日志：由宿主设置 LoggerFactory
/// </summary>
public static class ApplicationLogging
{
    public static ILoggerFactory LoggerFactory { get; set; } = NullLoggerFactory.Instance;

    public static ILogger CreateLogger<T>() => LoggerFactory.CreateLogger<T>();

    public static ILogger CreateLogger(string categoryName) => LoggerFactory.CreateLogger(categoryName);
}

/// <summary>
/// 限长队列线程池：超过队列上限时丢弃最早的项，由工作线程逐项回调
/// </summary>
public sealed class LimitQueueThreadPool<T> : IDisposable
{
    private readonly Queue<T> _queue = new();
    private readonly int _limit;
    private readonly Action<T> _callback;
    private readonly int _maxThreadCount;
    private readonly int _minThreadCount;
    private readonly TimeSpan _idleTimeout;
    private readonly ILogger _logger = ApplicationLogging.CreateLogger<LimitQueueThreadPool<T>>();
    private int _threadCount;
    private int _idleCount;
    private bool _disposed;

    /// <param name="limit">队列上限</param>
    /// <param name="callback">处理回调</param>
    /// <param name="maxThreadCount">最大工作线程数</param>
    /// <param name="minThreadCount">空闲时保留的工作线程数</param>
    /// <param name="idleSeconds">工作线程空闲多少秒后退出</param>
    public LimitQueueThreadPool(int limit, Action<T> callback, int maxThreadCount = 1, int minThreadCount = 0, int idleSeconds = 30)
    {
        _limit = limit;
        _callback = callback;
        _maxThreadCount = Math.Max(1, maxThreadCount);
        _minThreadCount = minThreadCount;
        _idleTimeout = TimeSpan.FromSeconds(idleSeconds);
    }

    public string? Tag { get; set; }

    public int CurrentQueueLength
    {
        get { lock (_queue) return _queue.Count; }
    }

    public void QueueUserWorkItem(T item)
    {
        lock (_queue)
        {
            if (_disposed) return;
            _queue.Enqueue(item);
            while (_queue.Count > _limit) _queue.Dequeue();
            if (_idleCount > 0)
            {
                Monitor.Pulse(_queue);
            }
            else if (_threadCount < _maxThreadCount)
            {
                _threadCount++;
                new Thread(Work) { IsBackground = true, Name = Tag }.Start();
            }
        }
    }

    private void Work()
    {
        while (true)
        {
            T item;
            lock (_queue)
            {
                while (_queue.Count == 0)
                {
                    _idleCount++;
                    var signaled = !_disposed && Monitor.Wait(_queue, _idleTimeout);
                    _idleCount--;
                    if (_disposed || (!signaled && _queue.Count == 0 && _threadCount > _minThreadCount))
                    {
                        _threadCount--;
                        return;
                    }
                }
                item = _queue.Dequeue();
            }

            try
            {
                _callback(item);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[{Tag}] {Message}", Tag, ex.Message);
            }
        }
    }

    /// <summary>
    /// 停止：清空队列，工作线程退出
    /// </summary>
    public void Dispose()
    {
        lock (_queue)
        {
            _disposed = true;
            _queue.Clear();
            Monitor.PulseAll(_queue);
        }
    }
}

/// <summary>
/// 后台线程：Start 与 Stop 之间每隔一个间隔执行一次
/// </summary>
public class BackgroundThreadHelper
{
    private readonly TimeSpan _interval;
    private readonly Action _action;
    private readonly ILogger _logger = ApplicationLogging.CreateLogger<BackgroundThreadHelper>();
    private CancellationTokenSource? _cancellation;

    public BackgroundThreadHelper(TimeSpan interval, Action action)
    {
        _interval = interval;
        _action = action;
    }

    public void Start()
    {
        var cancellation = new CancellationTokenSource();
        _cancellation = cancellation;
        new Thread(() =>
        {
            while (!cancellation.Token.WaitHandle.WaitOne(_interval))
            {
                try
                {
                    _action();
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, ex.Message);
                }
            }
        }) { IsBackground = true }.Start();
    }

    public void Stop() => _cancellation?.Cancel();
}
