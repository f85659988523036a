using System;
using SlimDX.DirectSound;
using SlimDX.Multimedia;
using System.Threading;


namespace SlimDirectSoundAudio
{
    /// <summary>
    /// Plays a whole clip held in one buffer the size of the clip. There is a single notification,
    /// at its last byte.
    /// </summary>
    public class DSWavePlayer : DSPlayer, IDisposable
    {
        DSPlayer player = null;
        bool isLooping = false;
        ManualResetEvent waitForStopEvent = new ManualResetEvent(false);

        /// <summary>
        /// Simple wave plater.
        /// </summary>
        /// <param name="deviceInfo">the info for the playback device.</param>
        /// <param name="waveStream">a wave stream</param>
        public DSWavePlayer(DeviceInformation deviceInfo, WaveStream waveStream)
            : base(deviceInfo, waveStream.Format, (int)waveStream.Length, ThreadPoolNotificationManager.Instance)
        {
            // The whole clip is loaded into memory; its length already sized the buffer in the
            // base call.
            byte[] buffer = new byte[waveStream.Length];

            waveStream.Read(buffer, 0, buffer.Length);

            this.Init(
                deviceInfo, buffer, waveStream.Format);
        }

        public DSWavePlayer(DeviceInformation deviceInfo, byte[] data, WaveFormat format)
            : base(
            deviceInfo, format, data.Length, ThreadPoolNotificationManager.Instance)
        {
            this.Init(deviceInfo, data, format);
        }

        private void Init(DeviceInformation deviceInfo, byte[] data, WaveFormat format)
        {
            // Written once at offset 0; the buffer is never refilled afterwards.
            this.SoundBuffer.Write(data, 0, 0);
        }

        ~DSWavePlayer() { Dispose(); }

        public new void Dispose()
        {
            GC.SuppressFinalize(this);
            base.Dispose();
        }

        /// <summary>
        /// get the length of the sample.
        /// </summary>
        /// <returns></returns>
        public TimeSpan GetLength()
        {
            // Example: 88200 bytes of 16-bit stereo at 44100 Hz is 22050 samples, which is 0.5 s.
            return TimeSpan.FromSeconds((float)NotifyPosCollection.GetCombinedBufferSizeInSamples() / NotifyPosCollection.WaveFormat.SamplesPerSecond);
        }

        /// <summary>
        /// get current position
        /// </summary>
        /// <returns></returns>
        public TimeSpan GetPositionTime()
        {
            return TimeSpan.FromSeconds(GetLength().TotalSeconds * CurrentPositionInPercent());
        }

        /// <summary>
        /// shortcut for playback without looping.
        /// </summary>
        public void Play()
        {
            this.Play(0f);
        }

        public void PlayAndWait(TimeSpan timeout)
        {            
            // Reset happens before Play so an earlier end signal cannot release this wait at once.
            // The timeout bounds the wait.
            waitForStopEvent.Reset();
            this.Play(0f);
            waitForStopEvent.WaitOne(timeout);
        }

        /// <summary>
        /// Play a sample that starts at the given set and does not loop.
        /// </summary>
        /// <param name="startPosition">Start position as a fraction of the sample length</param>
        public void Play(float startPosition)
        {
            PlayInternal(startPosition, false);
        }

        /// <summary>
        /// Play a sample that starts at the beginning and loops back to the beginning on finish.
        /// Call stop to stop playback.
        /// </summary>
        public void PlayLooping()
        {
            PlayInternal(0, true);
        }

        private void PlayInternal(float startPosition, bool loop)
        {
            // Stops playback before the play cursor is moved.
            SoundBuffer.Stop();
            // startPosition is a fraction of the clip. For an 88200-byte clip, 0.5 gives 44100.
            // Values of 1 or more are capped at the last byte.
            int startPos = (int)(this.NotifyPosCollection.GetCombinedBufferSizeInBytes() * startPosition);
            if (startPos > NotifyPosCollection.GetCombinedBufferSizeInBytes() - 1)
            {
                startPos = NotifyPosCollection.GetCombinedBufferSizeInBytes() - 1;
            }
            this.SoundBuffer.CurrentPlayPosition = startPos;
            if (loop)
            {
                this.SoundBuffer.Play(0, PlayFlags.Looping);
            }
            else
            {
                this.SoundBuffer.Play(0, 0);
            }
        }

        /// <summary>
        /// Stop playback.
        /// </summary>
        public void Stop()
        {
            this.SoundBuffer.Stop();
        }

        protected override void OnNotificationCallback(NotificationPosition pos)
        {
            // The notification at the last byte marks the end of the clip and releases
            // PlayAndWait.
            if (!this.isLooping)
            {
                waitForStopEvent.Set();
            }
        }
    }
}
