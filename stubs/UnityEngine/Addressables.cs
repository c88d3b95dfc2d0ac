// Stand-in for Unity Addressables: assets the game registers under string keys, loaded at once
// through handles that report success or failure.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    public struct AsyncOperationHandle<TObject> : IEnumerator
    {
        internal AsyncOperationHandle(TObject result, AsyncOperationStatus status) { Result = result; Status = status; }
        public TObject Result { get; }
        public AsyncOperationStatus Status { get; }
        public TObject WaitForCompletion() => Result;
        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => false;
        void IEnumerator.Reset() { }
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        IEnumerable<object> Keys { get; }
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        private sealed class Locator : IResourceLocator
        {
            internal readonly Dictionary<string, Object> assets = new Dictionary<string, Object>(StringComparer.Ordinal);
            public IEnumerable<object> Keys => assets.Keys;
        }

        private static readonly Locator catalog = new Locator();
        public static IEnumerable<IResourceLocator> ResourceLocators => new IResourceLocator[] { catalog };

        /// <summary>Stand-in for the game's content catalog: makes an asset loadable by key.</summary>
        public static void RegisterAsset(string key, Object asset) => catalog.assets[key] = asset;
        /// <summary>Stand-in for content that is not installed: the key is no longer listed.</summary>
        public static void UnregisterAsset(string key) => catalog.assets.Remove(key);

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            return key is string text && catalog.assets.TryGetValue(text, out Object asset) && asset is TObject typed
                ? new AsyncOperationHandle<TObject>(typed, AsyncOperationStatus.Succeeded)
                : new AsyncOperationHandle<TObject>(default, AsyncOperationStatus.Failed);
        }

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) { }
    }
}
