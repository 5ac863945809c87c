using System;
using System.Collections.Generic;

namespace Managers
{
    /// <summary>
    /// The SDK's callbacks queue their work here, from any thread; Update runs it in order on the main
    /// thread.
    /// </summary>
    public class GcloudCallbacksQueueManager : QSSingleton<GcloudCallbacksQueueManager>
    {
        private readonly Queue<Action> callbacks = new Queue<Action>();

        public void AddCallbackToQueue(Action callback)
        {
            lock (callbacks)
            {
                callbacks.Enqueue(callback);
            }
        }

        public void Update()
        {
            Action[] queued;
            lock (callbacks)
            {
                queued = callbacks.ToArray();
                callbacks.Clear();
            }
            foreach (Action callback in queued)
            {
                callback();
            }
        }
    }
}
