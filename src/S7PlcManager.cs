/*
 * Process-wide registry that maps string keys to PLC configurations and to S7Plc instances built
 * lazily from them. Register only stores or replaces a configuration. Get creates the instance on
 * first request under a lock and reuses it afterwards. A configuration registered after its
 * instance exists therefore has no effect until Remove or Clear disposes that instance. Creation
 * and removal are announced through the two static events.
 */
using System.Collections.Concurrent;

namespace SolleRa.S7;

public static class S7PlcManager
{
    private static readonly ConcurrentDictionary<string, S7Plc> _instances = new();
    private static readonly ConcurrentDictionary<string, S7PlcConfig> _configs = new();
    private static readonly object _lock = new();

    public static event Action<string, S7Plc>? OnPlcCreated;
    public static event Action<string>? OnPlcRemoved;

    public static void Register(S7PlcConfig config)
    {
        ArgumentNullException.ThrowIfNull(config, nameof(config));

        if (string.IsNullOrWhiteSpace(config.Key))
            throw new ArgumentException("配置的Key不能为空", nameof(config));

        Register(config.Key, config);
    }

    public static void Register(string key, S7PlcConfig config)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("Key不能为空", nameof(key));

        ArgumentNullException.ThrowIfNull(config, nameof(config));

        _configs[key] = config;
    }

    public static S7Plc Get(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            throw new ArgumentException("Key不能为空", nameof(key));

        if (_instances.TryGetValue(key, out var plc))
        {
            return plc;
        }

        // Double-checked: another thread may create the instance between the lock-free lookup and
        // taking the lock, so only one S7Plc is built per key.
        lock (_lock)
        {
            if (_instances.TryGetValue(key, out plc))
            {
                return plc;
            }

            if (!_configs.TryGetValue(key, out var config))
            {
                throw new InvalidOperationException($"未找到key为'{key}'的PLC配置，请先调用Register方法注册配置");
            }

            var newPlc = new S7Plc(config);
            _instances[key] = newPlc;

            // Raised inside the lock, so a handler that blocks also delays every other first-time
            // Get.
            OnPlcCreated?.Invoke(key, newPlc);

            return newPlc;
        }
    }

    public static S7Plc Get(S7PlcConfig config)
    {
        ArgumentNullException.ThrowIfNull(config, nameof(config));

        if (string.IsNullOrWhiteSpace(config.Key))
            throw new ArgumentException("配置的Key不能为空", nameof(config));

        // If an instance already exists for this key, the new config is stored but the existing
        // instance is returned.
        Register(config.Key, config);
        return Get(config.Key);
    }

    public static S7Plc? TryGet(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return null;

        _instances.TryGetValue(key, out var plc);
        return plc;
    }

    public static bool Contains(string key)
    {
        return !string.IsNullOrWhiteSpace(key) && _instances.ContainsKey(key);
    }

    public static bool HasConfig(string key)
    {
        return !string.IsNullOrWhiteSpace(key) && _configs.ContainsKey(key);
    }

    public static bool Remove(string key, bool removeConfig = false)
    {
        if (string.IsNullOrWhiteSpace(key))
            return false;

        bool removed = false;

        if (_instances.TryRemove(key, out var plc))
        {
            plc?.Dispose();
            removed = true;

            OnPlcRemoved?.Invoke(key);
        }

        if (removeConfig)
        {
            _configs.TryRemove(key, out _);
        }

        // True only when an instance was removed. Removing just the configuration still returns
        // false.
        return removed;
    }

    public static void Clear()
    {
        lock (_lock)
        {
            // Each instance is disposed and reported before both dictionaries are emptied,
            // configurations included.
            foreach (var kvp in _instances)
            {
                kvp.Value?.Dispose();
                OnPlcRemoved?.Invoke(kvp.Key);
            }

            _instances.Clear();
            _configs.Clear();
        }
    }

    /// <summary>
    /// Live read-only views of the dictionaries, not snapshots.
    /// </summary>
    public static IReadOnlyDictionary<string, S7Plc> Instances => _instances;

    public static IReadOnlyDictionary<string, S7PlcConfig> Configs => _configs;

    public static int Count => _instances.Count;

    public static int ConfigCount => _configs.Count;
}
