/*
 * Defines a disposable contract for attaching a callback to a NotificationPosition, removing it by
 * position, and counting registrations; each callback receives a NotificationPosition.
 */
using System;
using SlimDX;
using SlimDX.DirectSound;

namespace SlimDirectSoundAudio
{
    public delegate void NotificationCallbackDel(NotificationPosition notifyPos);

    public interface INotificationManager : IDisposable
    {
        void AddNotification(NotificationPosition notifyPos, NotificationCallbackDel callback);

        void RemoveNotification(NotificationPosition notifyPos);

        int Count();
    }
}
