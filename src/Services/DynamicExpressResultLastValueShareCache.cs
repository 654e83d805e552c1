/*
 * A reference-counted, per-key store of the last expression result map, guarded by a lock on the
 * instance. A key must be applied with ApplyCacheKey before SetValue stores anything or GetLocker
 * finds it. ReleaseCacheKey drops the locker, the count and the value once every apply has been
 * released.
 */
using TALDAREN.Framework.DataPipline.Models;

namespace TALDAREN.Framework.DataPipline.Services
{
    public class DynamicExpressResultLastValueShareCache
    {
        private Dictionary<string, object> _lockerMap = new Dictionary<string, object>();
        private Dictionary<string, int> _dataReferenceCountMap = new Dictionary<string, int>();
        private Dictionary<string, Dictionary<string, object>> _dataMap = new Dictionary<string, Dictionary<string, object>>();

        public void SetValue(string key, Dictionary<string, object> value)
        {
            lock (this)
            {
                if (!_dataReferenceCountMap.ContainsKey(key))
                {
                    return;
                }
                // Stores the caller's dictionary itself, and GetValue hands that same object back.
                _dataMap[key] = value;
            }
        }

        public Dictionary<string, object> GetValue(string key)
        {
            lock (this)
            {
                if (_dataMap.TryGetValue(key, out var value))
                {
                    return value;
                }
                // An unknown key yields a fresh empty map, which is not stored.
                return new Dictionary<string, object>();
            }
        }

        public object GetLocker(string key)
        {
            lock (this)
            {
                if (_lockerMap.TryGetValue(key, out var value))
                {
                    return value;
                }
                throw new KeyNotFoundException(key);
            }
        }

        public void ApplyCacheKey(string key)
        {
            lock (this)
            {
                // The first apply creates the key's lock object; num starts at 0 from TryGetValue,
                // so counts run 1, 2 and so on.
                if (!_dataReferenceCountMap.TryGetValue(key, out var num))
                {
                    _lockerMap[key] = new object();
                }
                _dataReferenceCountMap[key] = ++num;
            }
        }

        public void ReleaseCacheKey(string key)
        {
            lock (this)
            {
                _dataReferenceCountMap.TryGetValue(key, out var value);
                _dataReferenceCountMap[key] = --value;
                // For example, two applies and then two releases go 2, 1, 0, clearing the key at
                // the last release. Releasing a key that was never applied gives -1 and removes it
                // at once.
                if (value <= 0)
                {
                    _lockerMap.Remove(key);
                    _dataReferenceCountMap.Remove(key);
                    _dataMap.Remove(key);
                }
            }
        }
    }
}
