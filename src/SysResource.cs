/*
 * Static cache of assets loaded through Addressables, keyed by address with letter case ignored.
 * The CacheResources and CacheResource methods start loads for keys not yet pooled and call back
 * once all requested loads have finished, logging failures. AddToPool keeps one loaded asset per
 * key. GetResource reads pooled assets synchronously, so it returns something only after a cache
 * call for that key has completed. ReleaseResource and ClearPool hand pooled assets back to
 * Addressables and drop them from the pool.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

public static class SysResource {
    /// <summary>
    /// This comparer makes "Tree" and "tree" share one entry.
    /// </summary>
    private static readonly Dictionary<string, object> _pool = new Dictionary<string, object>(System.StringComparer.OrdinalIgnoreCase);
    
    public static void CacheResources(IList<string> keys, System.Action callback) {
        // Empty and repeated keys (in any letter case, as the pool compares them) are dropped, so
        // the completion count matches the number of distinct loads.
        IList<string> uniqueKeys = new List<string>();
        foreach (var key in keys) {
            if (!string.IsNullOrEmpty(key) && !uniqueKeys.Contains(key, System.StringComparer.OrdinalIgnoreCase)) {
                uniqueKeys.Add(key);
            }
        }

        int count = uniqueKeys.Count;
        if (count == 0) {
            callback?.Invoke();
            return;
        }

        // Counter captured by every completion. The callback fires on the increment that reaches
        // count.
        int completed = 0;
        System.Action onLoaded = () => {
            completed++;
            if (completed == count) {
                callback?.Invoke();
            }
        };

        for (int i = 0; i < count; i++) {
            string key = uniqueKeys[i];

            // Cached keys count as finished immediately. If every key is cached, the callback runs
            // before this method returns.
            if (_pool.ContainsKey(key)) {
                // Already cached
                onLoaded();
                continue;
            }

            // key is declared inside the loop, so each completion handler sees its own key.
            Addressables.LoadAssetAsync<UnityEngine.Object>(key).Completed += (handle) => {
                if (handle.Status == AsyncOperationStatus.Succeeded) {
                    AddToPool(key, handle.Result);
                } else {
                    Debug.LogError($"[SysResource] CacheResources: Failed to load '{key}': {handle.OperationException}");
                }

                // Failures are counted too, so one bad key cannot keep the callback from firing.
                onLoaded();
            };
        }
    }

    public static void CacheResources<T>(IList<string> keys, System.Action<List<T>> callback) where T : UnityEngine.Object {
        // Unlike the other overload, keys are neither deduplicated nor filtered, and results keep
        // one slot for each input position.
        int count = keys.Count;
        if (count == 0) {
            callback?.Invoke(new List<T>());
            return;
        }

        T[] results = new T[count];
        int completed = 0;

        for (int i = 0; i < count; i++) {
            // Copied into a local so each completion writes its own slot rather than reading the
            // loop variable's final value.
            int index = i;
            string key = keys[i];

            if (_pool.TryGetValue(key, out var cachedObj)) {
                // as T gives null when the pooled object is of another type, which leaves a null
                // slot.
                results[index] = cachedObj as T;
                completed++;
                if (completed == count) {
                    callback(new List<T>(results));
                }
                continue;
            }

            Addressables.LoadAssetAsync<T>(key).Completed += (handle) => {
                if (handle.Status == AsyncOperationStatus.Succeeded) {
                    T asset = handle.Result;
                    AddToPool(key, asset);
                    results[index] = asset;
                } else {
                    Debug.LogError($"[SysResource] Failed to load '{key}': {handle.OperationException}");
                    // A failed load leaves null at its index so the list still lines up with keys:
                    // keys [a, b] with b failing give [assetA, null].
                    results[index] = null;
                }

                completed++;
                if (completed == count) {
                    callback(new List<T>(results));
                }
            };
        }
    }

    public static void CacheResource(string key, System.Action callback) {
        // A pooled key calls back synchronously without starting a new load.
        if (_pool.TryGetValue(key, out _)) {
            callback();
            return;
        }

        Addressables.LoadAssetAsync<UnityEngine.Object>(key).Completed += (handle) => {
            if (handle.Status == AsyncOperationStatus.Succeeded) {
                AddToPool(key, handle.Result);
            } else {
                Debug.LogError($"[SysResource] CacheResource: Failed to load '{key}': {handle.OperationException}");
            }
            callback();
        };
    }

    public static void CacheResource<T>(string key, System.Action<T> callback) where T : UnityEngine.Object {
        if (_pool.TryGetValue(key, out var cachedObj)) {
            callback(cachedObj as T);
            return;
        }

        Addressables.LoadAssetAsync<T>(key).Completed += (handle) => {
            if (handle.Status == AsyncOperationStatus.Succeeded) {
                AddToPool(key, handle.Result);
                callback(handle.Result);
            } else {
                Debug.LogError($"[SysResource] Failed to load {key}: {handle.OperationException}");
                // On failure the caller still gets its callback, with null.
                callback(null);
            }
        };
    }

    /// <summary>
    /// Pools a finished load; when a load of the same key finished first, its entry stays and this
    /// load is given back, so each pooled key holds one load that ReleaseResource frees.
    /// </summary>
    private static void AddToPool(string key, UnityEngine.Object asset) {
        if (_pool.ContainsKey(key)) {
            Addressables.Release(asset);
        } else {
            _pool[key] = asset;
        }
    }

    /// <summary>
    /// The asset cached under key as T; null when the key is not cached or holds another type.
    /// </summary>
    public static T GetResource<T>(string key) where T : UnityEngine.Object {
        // A null key returns null without reaching the dictionary, which throws on null keys.
        return key != null && _pool.TryGetValue(key, out var obj) ? obj as T : null;
    }

    public static void ReleaseResource(string key) {
        if (_pool.ContainsKey(key)) {
            // The asset is released back to Addressables before its entry is removed from the
            // pool.
            Addressables.Release(_pool[key]);
            _pool.Remove(key);
        } else {
            // An unknown key only logs a warning and changes nothing.
            Debug.LogWarning($"[SysResource] ReleaseResource('{key}') not found in pool.");
        }
    }

    public static void ClearPool() {
        foreach (var item in _pool.Values) {
            Addressables.Release(item);
        }
        // The pool is cleared after the loop, because removing entries while enumerating Values
        // would throw.
        _pool.Clear();
    }
}
