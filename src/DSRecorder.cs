/*
 * Records audio into a looping DirectSound capture buffer split into equal segments, each with a
 * notification event at its last byte. When capture passes a segment end, the notification manager
 * calls NotifyCallback. That method copies the finished segment out while holding the object lock,
 * then raises OnRecordData with the bytes after releasing the lock. Start, Stop, Dispose and the
 * callback all lock the instance, and Dispose marks it disposed before releasing notifications,
 * buffer and device.
 */
using System;
using SlimDX.DirectSound;
using SlimDX.Multimedia;


namespace SlimDirectSoundAudio
{
    public class DSRecorder : IDisposable
    {
        DirectSoundCapture device = null;
        CaptureBufferDescription bufferDescription;
        CaptureBuffer captureBuffer = null;
        bool isDisposed = false;
        NotificationPositionCollection notifyPosCollection;

        // Define Events
        public event OnRecordDataDel OnRecordData;

        public DSRecorder(WaveFormat waveFormat, int bufferCount, TimeSpan bufferLength)
            : this(new DeviceInformation(), waveFormat, bufferCount, bufferLength, ThreadPoolNotificationManager.Instance)
        {

        }

        public DSRecorder(DeviceInformation deviceInfo, WaveFormat waveFormat, int bufferCount, TimeSpan bufferLength, INotificationManager notificationManager)
        {
            if (deviceInfo == null) { throw new NullReferenceException("Device"); }
            if (waveFormat.BitsPerSample != 16) { throw new Exception("16 BitsPerSample only supported"); }

            this.device = new DirectSoundCapture(deviceInfo.DriverGuid);
            // Must exist before the buffer description, which takes its combined size and format
            // from it.
            this.notifyPosCollection = new NotificationPositionCollection(waveFormat, bufferCount, bufferLength, notificationManager, NotifyCallback);

            this.bufferDescription = this.InitBufferDescription(this.notifyPosCollection, false);
            this.captureBuffer = new CaptureBuffer(this.device, this.bufferDescription);            

            captureBuffer.SetNotificationPositions(notifyPosCollection.NotificationPositions);
        }

        ~DSRecorder() { Dispose(); }

        /// <summary>
        /// Stop runs first and swallows its own errors, including the disposed check, so a repeated
        /// Dispose does not throw; the null checks make each release step run only once.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
            Stop();
            lock (this)
            {
                isDisposed = true;

                if (notifyPosCollection != null)
                {
                    notifyPosCollection.Dispose();
                    notifyPosCollection = null;
                }

                if (captureBuffer != null)
                {
                    captureBuffer.Dispose();
                    captureBuffer = null;
                }

                if (device != null)
                {
                    device.Dispose();                    
                    device = null;
                }

            }
        }


        private CaptureBufferDescription InitBufferDescription(NotificationPositionCollection notifyCollection, bool waveMapped)
        {
            return new CaptureBufferDescription()
            {
                BufferBytes = notifyCollection.GetCombinedBufferSizeInBytes(),
                Format = notifyCollection.WaveFormat,
                WaveMapped = waveMapped
            };
        }

        public static DeviceCollection GetDevices()
        {
            return DirectSoundCapture.GetDevices();            
        }

        public void Start()
        {
            lock (this)
            {
                CheckForDisposed();
                // Passing true makes capture wrap back to the start of the buffer.
                captureBuffer.Start(true);
            }
        }

        /// <summary>
        /// Any failure, including a call after Dispose, is ignored.
        /// </summary>
        public void Stop()
        {
            try
            {
                lock (this)
                {
                    CheckForDisposed();
                    if (captureBuffer.Capturing == true)
                    {
                        captureBuffer.Stop();
                    }
                }
            }
            catch
            {
            }
        }

        private void CheckForDisposed()
        {
            if (isDisposed) { throw new Exception("Operation cannot be performed after dispose."); }
        }

        /// <summary>
        /// Reads the segment that ends at pos.Offset: with 4410-byte segments, the notification at
        /// 8819 reads from 8819 - 4410 + 1 = 4410. The copy happens under the lock so Dispose
        /// cannot release the buffer mid-read. The event is raised only after the lock is released,
        /// and nothing is raised once the recorder is disposed.
        /// </summary>
        void NotifyCallback(NotificationPosition pos)
        {
            byte[] buffer = null;
            lock (this)
            {
                if (isDisposed == false)
                {
                    buffer = new byte[notifyPosCollection.GetBufferSizeInBytes()];
                    captureBuffer.Read<byte>(buffer, 0, buffer.Length, pos.Offset - buffer.Length + 1);
                }
            }

            if (buffer != null && this.OnRecordData != null)
            {
                this.OnRecordData(buffer);
            }
        }
    }
}
