/*
 * Groups an ID, a thread-pool RegisteredWaitHandle, a notification callback and a WaitHandle into
 * one record; private setters mean only the constructor assigns them.
 */
using System.Threading;

using SlimDX;
using SlimDX.DirectSound;

namespace SlimDirectSoundAudio
{
    class ThreadPoolNotificationInfo
    {
        public int ID { get; private set; }
        public RegisteredWaitHandle RegisteredWaitHandle { get; private set; }
        public NotificationCallbackDel NotificationCallback { get; private set; }
        public WaitHandle WaitHandle { get; private set; }

        /// <summary>
        /// Stores each argument as given, with no null checks.
        /// </summary>
        public ThreadPoolNotificationInfo(int id, RegisteredWaitHandle rwh, NotificationCallbackDel callback, WaitHandle waitHandle)
        {
            this.ID = id;
            this.RegisteredWaitHandle = rwh;
            this.NotificationCallback = callback;
            this.WaitHandle = waitHandle;
        }
    }
}
