// 替身（stand-in）：代替设备的SIOT运行时变量服务 TALDAREN.Unit（宿主提供的设备服务），
// 仅含本库调用的成员；InMemoryVariableDevice 以内存中的标签代替真实设备。
using TALDAREN.Unit.RuntimeValue.Abstractions;
using TALDAREN.Unit.RuntimeValue.Models;
using TALDAREN.Unit.Variable.Abstractions;

namespace TALDAREN.Unit.RuntimeValue.Models
{
    /// <summary>
    /// 数据质量
    /// </summary>
    public enum DataQuality
    {
        Good,
        Bad
    }

    /// <summary>
    /// 变量的运行时值
    /// </summary>
    public class VariableValue
    {
        public object? Value { get; set; }

        public DataQuality DataQuality { get; set; }

        public DateTime UpdateTime { get; set; }
    }

    /// <summary>
    /// 操作结果
    /// </summary>
    public class OperateResult<T>
    {
        public T Content { get; set; } = default!;
    }
}

namespace TALDAREN.Unit.RuntimeValue.Abstractions
{
    /// <summary>
    /// 单个标签的变更
    /// </summary>
    public record TagValueChanged(string Name, object? OldValue, object? NewValue);

    /// <summary>
    /// 标签变更事件参数（来源、时间与用户本库不读取）
    /// </summary>
    public class TagChangedEventArgs : EventArgs
    {
        public TagChangedEventArgs(IReadOnlyList<TagValueChanged> changeds, string? source, DateTime changeTime, string? userName) => Changeds = changeds;

        public IReadOnlyList<TagValueChanged> Changeds { get; }
    }

    /// <summary>
    /// 变量运行时值缓存
    /// </summary>
    public interface IVariableDataCache
    {
        event EventHandler<TagChangedEventArgs> TagChanged;

        VariableValue? GetEntity(string tagName);
    }

    /// <summary>
    /// 变量写入
    /// </summary>
    public interface IVariableTypeDeterminer
    {
        /// <summary>
        /// 批量写变量，结果为每个标签写入后的数据质量
        /// </summary>
        Task<OperateResult<Dictionary<string, DataQuality>>> WriteVariableAsync(Dictionary<string, object> values, CancellationToken cancellationToken, string? source, string? userName);
    }
}

namespace TALDAREN.Unit.Variable.Abstractions
{
    /// <summary>
    /// 变量查询
    /// </summary>
    public interface IVariableQueryService
    {
        Task<bool> CheckTagNameExistAsync(string tagName);
    }
}

namespace TALDAREN.Unit
{
    /// <summary>
    /// 内存中的设备：持有给定的标签，写入即更新值并触发 TagChanged
    /// </summary>
    public class InMemoryVariableDevice : IVariableDataCache, IVariableQueryService, IVariableTypeDeterminer
    {
        private readonly Dictionary<string, VariableValue?> _values;

        public InMemoryVariableDevice(params string[] tagNames) => _values = tagNames.ToDictionary(p => p, p => (VariableValue?)null);

        public event EventHandler<TagChangedEventArgs>? TagChanged;

        public VariableValue? GetEntity(string tagName)
        {
            lock (_values) return _values.GetValueOrDefault(tagName);
        }

        public Task<bool> CheckTagNameExistAsync(string tagName)
        {
            lock (_values) return Task.FromResult(_values.ContainsKey(tagName));
        }

        public Task<OperateResult<Dictionary<string, DataQuality>>> WriteVariableAsync(Dictionary<string, object> values, CancellationToken cancellationToken, string? source, string? userName)
        {
            var now = DateTime.Now;
            var result = new Dictionary<string, DataQuality>();
            var changeds = new List<TagValueChanged>();
            lock (_values)
            {
                foreach (var (name, value) in values)
                {
                    if (!_values.TryGetValue(name, out var old))
                    {
                        result[name] = DataQuality.Bad;
                        continue;
                    }
                    _values[name] = new VariableValue { Value = value, DataQuality = DataQuality.Good, UpdateTime = now };
                    result[name] = DataQuality.Good;
                    changeds.Add(new TagValueChanged(name, old?.Value, value));
                }
            }
            if (changeds.Count > 0)
            {
                TagChanged?.Invoke(this, new TagChangedEventArgs(changeds, source, now, userName));
            }
            return Task.FromResult(new OperateResult<Dictionary<string, DataQuality>> { Content = result });
        }
    }
}
