/*
 * Splits a sound buffer into BufferCount equal segments of BufferLength bytes. It registers one
 * AutoResetEvent per segment, positioned at that segment's last byte, with a notification manager.
 * The players and the recorder size their DirectSound buffers from the combined size and attach
 * NotificationPositions to them. Dispose unregisters every position, and a registration that fails
 * during construction unregisters the ones already added before rethrowing.
 */
using System;
using System.Collections.Generic;
using SlimDX.DirectSound;
using SlimDX.Multimedia;
using System.Threading;


namespace SlimDirectSoundAudio
{
    public class NotificationPositionCollection : IDisposable
    {
        /// <summary>
        /// An array of notification positions.
        /// </summary>
        public NotificationPosition[] NotificationPositions { get; private set; }
        public WaveFormat WaveFormat { get; private set; }
        public int BufferCount { get; private set; }
        public int BufferLength { get; private set; }

        private INotificationManager notificationManager;
       

        public NotificationPositionCollection(
            WaveFormat waveFormat, int bufferCount, TimeSpan bufferLength, INotificationManager notificationManager, NotificationCallbackDel callback)
        {
            // Truncates to whole samples before multiplying, so the result is a multiple of
            // BlockAlignment: 100 ms at 44100 Hz with 4-byte frames gives 4410 × 4 = 17640 bytes.
            int bufferLengthInBytes = (int)(bufferLength.TotalSeconds * waveFormat.SamplesPerSecond) * waveFormat.BlockAlignment;
                        
            Init(waveFormat, bufferCount, bufferLengthInBytes, notificationManager, callback);

        }

        public NotificationPositionCollection(
            WaveFormat waveFormat, int bufferCount, int bufferLengthInBytes, INotificationManager notificationManager, NotificationCallbackDel callback)
        {            
            Init(waveFormat, bufferCount, bufferLengthInBytes, notificationManager, callback);
        }


        private void Init(WaveFormat waveFormat, int bufferCount, int bufferLengthInBytes, INotificationManager notificationManager, NotificationCallbackDel callback)
        {
            // Matters for the byte-count constructor: each segment must hold whole frames.
            if (bufferLengthInBytes % waveFormat.BlockAlignment != 0) { throw new Exception("bufferLengthInBytes is wrong size for the waveformat"); }

            this.WaveFormat = waveFormat;
            this.BufferCount = bufferCount;
            this.BufferLength = bufferLengthInBytes;
            this.notificationManager = notificationManager;

            this.NotificationPositions = TryCreateNotificationPositions(callback);
        }

        private NotificationPosition[] TryCreateNotificationPositions(NotificationCallbackDel callback)
        {
            List<NotificationPosition> collection = new List<NotificationPosition>();
            try
            {
                for (int index = 1; index <= this.BufferCount; index++)
                {
                    NotificationPosition notify = new NotificationPosition();
                    // Last byte of the segment, e.g. 17640-byte segments with a count of 3 give
                    // offsets 17639, 35279 and 52919.
                    notify.Offset = this.GetBufferSizeInBytes() * index - 1;
                    notify.Event = new AutoResetEvent(false);

                    notificationManager.AddNotification(notify, callback);

                    collection.Add(notify);
                }
                return collection.ToArray();
            }
            catch (Exception ex)
            {
                // Unregisters the positions already added so none stay with the manager.
                this.RemoveNotifications(collection.ToArray());
                throw;
            }
        }

        ~NotificationPositionCollection()
        {
            Dispose();
        }
        /// <summary>
        /// Nulling the array makes later calls, including the finalizer's, do nothing.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
            if (NotificationPositions != null)
            {
                RemoveNotifications(this.NotificationPositions);
                NotificationPositions = null;
            }
        }

        /// <summary>
        /// Each failure is ignored separately so the remaining positions are still removed.
        /// </summary>
        private void RemoveNotifications(NotificationPosition[] list)
        {
            foreach (NotificationPosition pos in list)
            {
                try
                {
                    this.notificationManager.RemoveNotification(pos);
                }
                catch
                { }
            }
        }

        /// <summary>
        /// gets the length in bytes, of one buffer.
        /// </summary>
        /// <returns></returns>
        public int GetBufferSizeInBytes()
        {
            return this.BufferLength;
        }

        /// <summary>
        /// getes the length in samples of one buffer
        /// </summary>
        /// <returns></returns>
        public int GetBufferSizeInSamples()
        {
            // Frames per segment, e.g. 17640 bytes with 4-byte frames is 4410.
            return this.GetBufferSizeInBytes() / this.WaveFormat.BlockAlignment;
        }

        /// <summary>
        /// the size in samples of all buffers.
        /// </summary>
        /// <returns></returns>
        public int GetCombinedBufferSizeInSamples()
        {
            return GetBufferSizeInSamples() * this.BufferCount;
        }

        /// <summary>
        /// Gets the combined buffer size in bytes.
        /// </summary>
        /// <returns></returns>
        public int GetCombinedBufferSizeInBytes()
        {
            // For example, 17640 × 3 = 52920.
            return GetBufferSizeInBytes() * BufferCount;
        }

        
    }
}
