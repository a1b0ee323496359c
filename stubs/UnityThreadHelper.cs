// Stand-in for the UnityThreadHelper library: Dispatch queues an action from any thread, and a hidden
// behaviour runs the queue on the main thread each frame.
using System;
using System.Collections.Concurrent;
using UnityEngine;

public static class UnityThreadHelper
{
    static UnityThreading.Dispatcher dispatcher;

    public static UnityThreading.Dispatcher Dispatcher => dispatcher ??= new GameObject("[UnityThreadHelper]").AddComponent<UnityThreading.Dispatcher>();
}

namespace UnityThreading
{
    public class Dispatcher : MonoBehaviour
    {
        readonly ConcurrentQueue<Action> queue = new ConcurrentQueue<Action>();

        public void Dispatch(Action action) => this.queue.Enqueue(action);

        void Update()
        {
            while (this.queue.TryDequeue(out var action)) action();
        }
    }
}
