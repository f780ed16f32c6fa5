// Stand-in for Cysharp's UniTask (Cysharp.Threading.Tasks): UniTask.SwitchToMainThread, UniTask<T> with its
// async-method builder, UniTaskCompletionSource<T>, and awaiting a UnityWebRequest, over System.Threading.Tasks.
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Cysharp.Threading.Tasks
{
    /// <summary>The non-generic UniTask; here only its switch to the engine's main thread.</summary>
    public readonly struct UniTask
    {
        /// <summary>Continues on the engine's main thread: at once when already on it, else at the start of the next frame.</summary>
        public static SwitchToMainThreadAwaitable SwitchToMainThread()
        {
            return default;
        }
    }

    /// <summary>What UniTask.SwitchToMainThread returns.</summary>
    public readonly struct SwitchToMainThreadAwaitable
    {
        public Awaiter GetAwaiter()
        {
            return default;
        }

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            public bool IsCompleted => EngineHost.IsMainThread;

            public void GetResult()
            {
            }

            public void OnCompleted(Action continuation)
            {
                EngineHost.Post(continuation);
            }

            public void UnsafeOnCompleted(Action continuation)
            {
                EngineHost.Post(continuation);
            }
        }
    }

    /// <summary>An awaitable result, wrapping a Task. Continuations run on the thread that completes it, as UniTask's do.</summary>
    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>
    {
        private readonly Task<T> task;

        public UniTask(Task<T> task)
        {
            this.task = task;
        }

        public ConfiguredTaskAwaitable<T>.ConfiguredTaskAwaiter GetAwaiter()
        {
            return (task ?? Task.FromResult(default(T))).ConfigureAwait(false).GetAwaiter();
        }
    }

    /// <summary>Lets `async UniTask&lt;T&gt;` methods be written; it hands on to the Task builder.</summary>
    public struct AsyncUniTaskMethodBuilder<T>
    {
        private AsyncTaskMethodBuilder<T> inner;

        public static AsyncUniTaskMethodBuilder<T> Create()
        {
            return new AsyncUniTaskMethodBuilder<T> { inner = AsyncTaskMethodBuilder<T>.Create() };
        }

        public UniTask<T> Task => new UniTask<T>(inner.Task);

        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine
        {
            inner.Start(ref stateMachine);
        }

        public void SetStateMachine(IAsyncStateMachine stateMachine)
        {
            inner.SetStateMachine(stateMachine);
        }

        public void SetResult(T result)
        {
            inner.SetResult(result);
        }

        public void SetException(Exception exception)
        {
            inner.SetException(exception);
        }

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            inner.AwaitOnCompleted(ref awaiter, ref stateMachine);
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            inner.AwaitUnsafeOnCompleted(ref awaiter, ref stateMachine);
        }
    }

    /// <summary>A UniTask&lt;T&gt; completed by hand. Awaiters continue on the thread that sets the result.</summary>
    public class UniTaskCompletionSource<T>
    {
        private readonly TaskCompletionSource<T> source = new TaskCompletionSource<T>();

        public UniTask<T> Task => new UniTask<T>(source.Task);

        /// <summary>Completes the task; false when it was already complete.</summary>
        public bool TrySetResult(T result)
        {
            return source.TrySetResult(result);
        }
    }

    /// <summary>Thrown when an awaited UnityWebRequest fails: no connection, or an HTTP error status.</summary>
    public class UnityWebRequestException : Exception
    {
        public UnityWebRequestException(UnityWebRequest request)
            : base($"{request.error} (responseCode {request.responseCode}) {request.downloadHandler?.text}".TrimEnd())
        {
        }
    }

    /// <summary>Awaiting SendWebRequest.</summary>
    public static class UnityAsyncExtensions
    {
        public static UnityWebRequestAsyncOperationAwaiter GetAwaiter(this UnityWebRequestAsyncOperation operation)
        {
            return new UnityWebRequestAsyncOperationAwaiter(operation);
        }
    }

    /// <summary>Gives the finished request, or throws UnityWebRequestException when it failed.</summary>
    public readonly struct UnityWebRequestAsyncOperationAwaiter : ICriticalNotifyCompletion
    {
        private readonly UnityWebRequestAsyncOperation operation;

        public UnityWebRequestAsyncOperationAwaiter(UnityWebRequestAsyncOperation operation)
        {
            this.operation = operation;
        }

        public bool IsCompleted => operation.isDone;

        public UnityWebRequest GetResult()
        {
            var request = operation.webRequest;
            if (request.result != UnityWebRequest.Result.Success)
            {
                throw new UnityWebRequestException(request);
            }
            return request;
        }

        public void OnCompleted(Action continuation)
        {
            operation.completed += _ => continuation();
        }

        public void UnsafeOnCompleted(Action continuation)
        {
            OnCompleted(continuation);
        }
    }
}
