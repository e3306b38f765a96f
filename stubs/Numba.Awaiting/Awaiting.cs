// Stand-in for the Numba.Awaiting script library: awaiting coroutines and async operations; the
// continuation runs on the loop's thread when the awaited work ends.
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Numba.Awaiting {
    public static class AwaitingExtensions {
        public static YieldAwaiter GetAwaiter(this Coroutine coroutine) => new YieldAwaiter(coroutine);
        public static YieldAwaiter GetAwaiter(this AsyncOperation operation) => new YieldAwaiter(operation);
    }

    /// <summary>Completes when the coroutine or operation it waits for has ended.</summary>
    public sealed class YieldAwaiter : INotifyCompletion {
        readonly Coroutine coroutine;
        readonly AsyncOperation operation;
        bool done;

        internal YieldAwaiter(Coroutine coroutine) { this.coroutine = coroutine; done = coroutine == null; }
        internal YieldAwaiter(AsyncOperation operation) { this.operation = operation; done = operation == null || operation.isDone; }

        public bool IsCompleted => done;
        public void GetResult() { }
        public void OnCompleted(Action continuation) {
            if (operation != null) operation.completed += _ => { done = true; continuation(); };
            else Runner.Instance.StartCoroutine(Wait(continuation));
        }
        IEnumerator Wait(Action continuation) {
            yield return coroutine;
            done = true;
            continuation();
        }
    }

    /// <summary>A hidden object, kept across scene loads, that runs the waiting coroutines.</summary>
    sealed class Runner : MonoBehaviour {
        static Runner instance;
        internal static Runner Instance {
            get {
                if (instance == null) {
                    var go = new GameObject("Numba.Awaiting") { hideFlags = HideFlags.HideAndDontSave };
                    DontDestroyOnLoad(go);
                    instance = go.AddComponent<Runner>();
                }
                return instance;
            }
        }
    }
}

namespace Numba.Awaiting.Extend {
    public static class AsyncOperationExtensions {
        public static Numba.Awaiting.YieldAwaiter GetAwaiter(this AsyncOperation operation) => Numba.Awaiting.AwaitingExtensions.GetAwaiter(operation);
    }
}
