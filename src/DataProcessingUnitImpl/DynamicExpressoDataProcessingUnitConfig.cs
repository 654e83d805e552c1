/*
 * Base configuration for expression units. It holds the key that selects which previous-value map
 * in the shared cache a unit uses.
 */
using TALDAREN.Framework.DataPipline.Abstractions;
using System;

namespace TALDAREN.Framework.DataPipline.DataProcessingUnitImpl
{
    /// <summary>
    /// 动态表达式处理单元抽象配置
    /// </summary>
    public abstract class DynamicExpressoDataProcessingUnitConfig : IDataProcessingUnitConfig
    {
        public DynamicExpressoDataProcessingUnitConfig(string lastValueShareKey)
        {
            // An empty or null key becomes a new GUID, so such a unit gets its own map. Units
            // share previous values only when they are given the same explicit key.
            LastValueShareKey = string.IsNullOrEmpty(lastValueShareKey)?Guid.NewGuid().ToString():lastValueShareKey;
        }
        /// <summary>
        /// 与前一次值共享的 key
        /// </summary>
        public string LastValueShareKey { get; set; }
        public abstract string ID { get; set; }

        public abstract string Type { get; }

        public abstract string GroupName { get; set; }

        public abstract Type HandlerType { get; }

        public abstract void Check();
    }
}
