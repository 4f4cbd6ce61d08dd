// Stand-in for Unity's Addressables (UnityEngine.AddressableAssets, UnityEngine.ResourceManagement): serves the
// game's assets by key, from RoR2's content stand-in; an unknown key fails.
namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus { None, Succeeded, Failed }

    public struct AsyncOperationHandle<T>
    {
        public T Result { get; internal set; }
        public AsyncOperationStatus Status { get; internal set; }
        public T WaitForCompletion() => Result;
    }
}

namespace UnityEngine.AddressableAssets
{
    using UnityEngine.ResourceManagement.AsyncOperations;

    public static class Addressables
    {
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            object asset = RoR2.GameContent.Load(key as string);
            return asset is T found
                ? new AsyncOperationHandle<T> { Result = found, Status = AsyncOperationStatus.Succeeded }
                : new AsyncOperationHandle<T> { Status = AsyncOperationStatus.Failed };
        }
    }
}

namespace UnityEngine.Networking
{
    /// <summary>Stand-in for the engine's networking: this process is the host unless a test plays a client.</summary>
    public static class NetworkServer
    {
        public static bool active { get; set; } = true;
    }
}
