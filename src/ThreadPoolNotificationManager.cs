using System;
using System.Collections.Generic;
using SlimDX.DirectSound;
using System.Threading;


namespace SlimDirectSoundAudio
{
    /// <summary>
    /// Registers every event with the thread pool as a repeating wait, and calls its callback on a
    /// pool thread each time the event is set.
    /// </summary>
    public class ThreadPoolNotificationManager : INotificationManager, IDisposable
    {
        /// <summary>
        /// The shared manager that players and recorders use when they are given none.
        /// </summary>
        public static readonly ThreadPoolNotificationManager Instance = new ThreadPoolNotificationManager();

        int nextID = 0;
        Dictionary<NotificationPosition, ThreadPoolNotificationInfo> hash = new Dictionary<NotificationPosition, ThreadPoolNotificationInfo>();

        private ThreadPoolNotificationManager()
        {
        }

        public void Dispose()
        {
            lock (this)
            {
                foreach (ThreadPoolNotificationInfo info in hash.Values)
                {
                    info.RegisteredWaitHandle.Unregister(null);
                }
                hash.Clear();
            }
        }

        public int Count()
        {
            lock (this)
            {
                return hash.Count;
            }
        }

        public void AddNotification(NotificationPosition notifyPos, NotificationCallbackDel callback)
        {
            if (callback == null) { throw new Exception("Callback cannot be Null"); }
            if (notifyPos.Event == null) { throw new Exception("NotificationPosition.Event cannot be Null"); }

            lock (this)
            {
                if (hash.ContainsKey(notifyPos))
                {
                    throw new Exception("NotifyPosition already exists");
                }

                RegisteredWaitHandle rwh = ThreadPool.RegisterWaitForSingleObject(notifyPos.Event, OnWaitSignaled, notifyPos, Timeout.Infinite, false);
                hash[notifyPos] = new ThreadPoolNotificationInfo(nextID++, rwh, callback, notifyPos.Event);
            }
        }

        public void RemoveNotification(NotificationPosition notifyPos)
        {
            lock (this)
            {
                ThreadPoolNotificationInfo info;
                if (!hash.TryGetValue(notifyPos, out info))
                {
                    throw new Exception("NotifyPosition not registered");
                }
                info.RegisteredWaitHandle.Unregister(null);
                hash.Remove(notifyPos);
            }
        }

        private void OnWaitSignaled(object state, bool timedOut)
        {
            NotificationPosition notifyPos = (NotificationPosition)state;
            ThreadPoolNotificationInfo info = null;

            lock (this)
            {
                // The position may have been removed while this call waited for a pool thread.
                // Its signal is then ignored.
                hash.TryGetValue(notifyPos, out info);
            }

            // The callback runs outside the lock, so it can add or remove notifications.
            if (info != null)
            {
                info.NotificationCallback(notifyPos);
            }
        }
    }
}
