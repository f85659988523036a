/*
 * Runs one background thread that waits on the events of all registered notification positions and
 * invokes a position's callback when its event fires. Registrations live in a dictionary. After
 * each change, UpdateLists rebuilds a pair of parallel arrays whose index 0 is a stop signal, then
 * sets that signal so the thread restarts its wait with the new arrays. Dispose marks the manager
 * disposed, wakes the thread and joins it.
 */
using System;
using System.Collections.Generic;
using SlimDX.DirectSound;
using System.Threading;
using SlimDX;


namespace SlimDirectSoundAudio
{
    public class DedicatedThreadNotificationManager : INotificationManager, IDisposable
    {
        bool isDisposed = false;

        const int STOP_WAIT_SIGNAL = 0;
        /// <summary>
        /// WaitHandle.WaitAny accepts at most 64 handles.
        /// </summary>
        const int MAX_WAIT_HANDLES = 64;
        Thread thread;
        AutoResetEvent stopWaitSignal = new AutoResetEvent(false);
        WaitHandle[] waitHandleList = new WaitHandle[0];
        NotificationPosition[] notifyPosList = new NotificationPosition[0];
        /// <summary>
        /// Maps each registered position to the container holding its callback.
        /// </summary>
        Dictionary<NotificationPosition, Container> hash = new Dictionary<NotificationPosition, Container>();

        public DedicatedThreadNotificationManager()
        {
            thread = new Thread(RunThread);
            thread.IsBackground = true;
            thread.Start();
        }
        ~DedicatedThreadNotificationManager() { Dispose(); }

        /// <summary>
        /// The flag is set before the signal so the woken thread leaves its loop.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
            isDisposed = true;
            stopWaitSignal.Set();
            thread.Join();
            hash.Clear();
            notifyPosList = null;
            waitHandleList = null;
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
                // Slot 0 belongs to the stop signal, so at most 63 positions fit.
                if (hash.Count >= MAX_WAIT_HANDLES - 1)
                {
                    throw new Exception("Maximum notifications has been reached with this thread.");
                }

                if (hash.ContainsKey(notifyPos))
                {
                    throw new Exception("NotifyPosition already exists");
                }

                hash[notifyPos] = new Container(callback);
                UpdateLists();
            }
        }

        /// <summary>
        /// Index i of both arrays belongs together, which lets RunThread map a signalled index back
        /// to its position; slot 0 pairs the stop signal with an unregistered position.
        /// </summary>
        private void UpdateLists()
        {
            List<WaitHandle> waitList = new List<WaitHandle>();
            List<NotificationPosition> notifyList = new List<NotificationPosition>();

            lock (this)
            {
                notifyList.Add(new NotificationPosition());
                waitList.Add(stopWaitSignal);

                foreach (NotificationPosition pos in hash.Keys)
                {
                    notifyList.Add(pos);
                    waitList.Add(pos.Event);
                }

                this.waitHandleList = waitList.ToArray();
                this.notifyPosList = notifyList.ToArray();
            }

            // Interrupts the current WaitAny so the thread picks up the new arrays.
            stopWaitSignal.Set();
        }

        public void RemoveNotification(NotificationPosition notifyPos)
        {
            lock (this)
            {
                if (!hash.ContainsKey(notifyPos))
                {
                    throw new Exception("NotifyPosition not registered");
                }
                hash.Remove(notifyPos);
                UpdateLists();
            }
        }

        private void RunThread()
        {
            while (!isDisposed)
            {
                WaitHandle[] arWaitHandles = null;
                NotificationPosition[] notifyPosArray = null;

                // Takes a snapshot under the lock; the arrays are replaced rather than modified,
                // so the wait uses a matching pair without holding the lock.
                lock (this)
                {
                    arWaitHandles = waitHandleList;
                    notifyPosArray = notifyPosList;
                }

                if (arWaitHandles.Length > 0)
                {
                    int signal = WaitHandle.WaitAny(arWaitHandles);

                    if (signal == STOP_WAIT_SIGNAL) { continue; }
                    if (signal == WaitHandle.WaitTimeout) { continue ; }
                    if (signal >= notifyPosArray.Length) { continue; }

                    Container container = null;
                    NotificationPosition notifyPos = notifyPosArray[signal];

                    // The position may have been removed during the wait, so its callback is
                    // looked up again. The callback runs outside the lock, where it may add or
                    // remove notifications.
                    lock (this)
                    {
                        if (hash.ContainsKey(notifyPos))
                        {
                            container = hash[notifyPos];
                        }
                    }

                    if (container != null)
                    {
                        container.Callback(notifyPos);
                    }
                }
                else
                {
                    // Before the first registration the arrays are empty, so the thread sleeps
                    // until a registration or Dispose sets the stop signal.
                    stopWaitSignal.WaitOne();
                }
            }
        }
    }


    /// <summary>
    /// Holds one registered callback as a dictionary value.
    /// </summary>
    class Container
    {
        public NotificationCallbackDel Callback { get; private set; }
        public Container(NotificationCallbackDel callback)
        {
            Callback = callback;
        }
    }
}
