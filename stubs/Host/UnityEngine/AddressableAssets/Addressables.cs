// Stand-in for the engine's addressable-asset system (Addressables, resource locators, async operation handles).
// A locator maps keys to objects that the host program registers; a load finishes at once with the object found,
// or with null and a failed status when no locator holds the key (no game assets exist here).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        static readonly List<IResourceLocator> locators = new List<IResourceLocator>();
        public static IEnumerable<IResourceLocator> ResourceLocators => locators;
        public static void AddResourceLocator(IResourceLocator locator) => locators.Add(locator);
        public static void ClearResourceLocators() => locators.Clear();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            foreach (var loc in locators)
                if (loc.Locate(key, typeof(T), out var found) && found.Count > 0 && found[0].Data is T t)
                    return new AsyncOperationHandle<T>(t, AsyncOperationStatus.Succeeded, null);
            return new AsyncOperationHandle<T>(default, AsyncOperationStatus.Failed, new InvalidKeyException(key, typeof(T)));
        }
        public static void Release<T>(AsyncOperationHandle<T> handle) => handle.Release();
        public static void Release<T>(T obj) { }
    }

    // A reference to an addressable asset by its GUID key.
    [Serializable]
    public class AssetReference
    {
        string m_AssetGUID = "";
        public AssetReference() { }
        public AssetReference(string guid) { m_AssetGUID = guid ?? ""; }
        public virtual string AssetGUID => m_AssetGUID;
        public virtual bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(m_AssetGUID);
    }

    [Serializable]
    public class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
        public AsyncOperationHandle<TObject> LoadAssetAsync() => Addressables.LoadAssetAsync<TObject>(AssetGUID);
    }

    public class InvalidKeyException : Exception
    {
        public object Key { get; }
        public Type Type { get; }
        public InvalidKeyException(object key, Type type) : base($"No asset at key '{key}' of type {type?.Name}") { Key = key; Type = type; }
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        string LocatorId { get; }
        IEnumerable<object> Keys { get; }
        bool Locate(object key, Type type, out IList<IResourceLocation> locations);
    }

    // Keys to locations; a location carries the registered object.
    public class ResourceLocationMap : IResourceLocator
    {
        readonly Dictionary<object, List<IResourceLocation>> map = new Dictionary<object, List<IResourceLocation>>();
        public ResourceLocationMap(string id) { LocatorId = id; }
        public string LocatorId { get; }
        public IEnumerable<object> Keys => map.Keys;
        public void Add(object key, IResourceLocation location)
        {
            if (!map.TryGetValue(key, out var l)) map[key] = l = new List<IResourceLocation>();
            l.Add(location);
        }
        public bool Locate(object key, Type type, out IList<IResourceLocation> locations)
        {
            locations = null;
            if (key == null || !map.TryGetValue(key, out var l)) return false;
            var hits = l.Where(x => type == null || x.ResourceType == null || type.IsAssignableFrom(x.ResourceType)).ToList();
            if (hits.Count == 0) return false;
            locations = hits;
            return true;
        }
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        string InternalId { get; }
        string PrimaryKey { get; }
        Type ResourceType { get; }
        object Data { get; }
    }

    public class ResourceLocationBase : IResourceLocation
    {
        public ResourceLocationBase(string primaryKey, string internalId, Type resourceType, object data)
        { PrimaryKey = primaryKey; InternalId = internalId; ResourceType = resourceType; Data = data; }
        public string InternalId { get; }
        public string PrimaryKey { get; }
        public Type ResourceType { get; }
        public object Data { get; }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    // A finished load: its result, status and error are fixed when it is made.
    public struct AsyncOperationHandle<T> : System.Collections.IEnumerator
    {
        readonly T result;
        readonly AsyncOperationStatus status;
        readonly Exception error;
        bool released;
        internal AsyncOperationHandle(T result, AsyncOperationStatus status, Exception error)
        { this.result = result; this.status = status; this.error = error; released = false; }
        public T Result => result;
        public bool IsDone => true;
        public bool IsValid() => !released && status != AsyncOperationStatus.None;
        public AsyncOperationStatus Status => status;
        public Exception OperationException => error;
        public float PercentComplete => 1f;
        public System.Threading.Tasks.Task<T> Task => System.Threading.Tasks.Task.FromResult(result);
        public T WaitForCompletion() => result;
        public event Action<AsyncOperationHandle<T>> Completed { add => value?.Invoke(this); remove { } }
        internal void Release() => released = true;
        object System.Collections.IEnumerator.Current => null;
        bool System.Collections.IEnumerator.MoveNext() => false;
        void System.Collections.IEnumerator.Reset() { }
    }
}
