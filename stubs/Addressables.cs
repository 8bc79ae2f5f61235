// Stand-in for Unity's Addressables package (not its code): a catalog of address to asset that the
// host fills before play, as a build of the addressable groups would. Loads complete at the start
// of the next frame that the host plays.
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    public class AsyncOperationHandle<T>
    {
        event Action<AsyncOperationHandle<T>> completed;

        public AsyncOperationStatus Status { get; private set; }
        public T Result { get; private set; }
        public Exception OperationException { get; private set; }
        public bool IsDone => Status != AsyncOperationStatus.None;

        /// <summary>A handler added to a finished handle runs at once.</summary>
        public event Action<AsyncOperationHandle<T>> Completed
        {
            add { if (IsDone) value(this); else completed += value; }
            remove { completed -= value; }
        }

        internal void Finish(T result, Exception error)
        {
            Result = result;
            OperationException = error;
            Status = error == null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
            completed?.Invoke(this);
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        /// <summary>Address to asset, filled by the host before play.</summary>
        public static readonly Dictionary<string, Object> Catalog = new Dictionary<string, Object>();

        static readonly List<Action> pending = new List<Action>();
        static readonly Dictionary<object, int> loads = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);

        /// <summary>
        /// Succeeds with the asset at the address, or fails with an exception naming the key when the
        /// address is unknown or its asset is not a T.
        /// </summary>
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            AsyncOperationHandle<T> handle = new AsyncOperationHandle<T>();
            pending.Add(() =>
            {
                if (key is string address && Catalog.TryGetValue(address, out Object asset) && asset is T result)
                {
                    loads[asset] = LoadCount(asset) + 1;
                    handle.Finish(result, null);
                }
                else
                {
                    handle.Finish(default, new KeyNotFoundException($"No asset of type {typeof(T).Name} at address '{key}'."));
                }
            });
            return handle;
        }

        /// <summary>Gives back one load of the asset.</summary>
        public static void Release(object asset)
        {
            int count = LoadCount(asset);
            if (count == 0) { Debug.LogError($"Addressables.Release: {asset} was not loaded."); return; }
            if (count == 1) loads.Remove(asset); else loads[asset] = count - 1;
        }

        /// <summary>Loads of the asset not yet released.</summary>
        public static int LoadCount(object asset) => asset != null && loads.TryGetValue(asset, out int n) ? n : 0;

        internal static void CompletePending()
        {
            Action[] now = pending.ToArray();
            pending.Clear();
            foreach (Action finish in now)
            {
                // As in Unity, an exception in a Completed handler is logged and the others go on.
                try { finish(); } catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal static void Reset()
        {
            Catalog.Clear();
            pending.Clear();
            loads.Clear();
        }
    }
}
