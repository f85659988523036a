/*
 * Plays bytes queued through Write by refilling the looping DSPlayer buffer one segment at a time.
 * Each notification calls WriteNewDataToBuffer, which asks subscribers for more data through
 * OnBufferNeedsData when the queue is short. It then reads up to one segment from the queue and
 * writes it over the segment playback has just passed. StopWhenEmpty lets playback end on its own
 * once a full lap has passed with no queued data.
 */
using System;
using SlimDX.DirectSound;


namespace SlimDirectSoundAudio
{
    /// <summary>
    /// This player has a stream, write to the stream
    /// </summary>
    public class DSStreamPlayer : DSPlayer, IDisposable
    {
        /// <summary>
        /// this occurs when the buffer wants more data.
        /// </summary>
        public event BufferNeedsData OnBufferNeedsData;
        public event PlayerStopped OnPlayerStopped;

        public DSStreamPlayer(SlimDX.Multimedia.WaveFormat waveFormat, int bufferCount, TimeSpan bufferLength) : base(waveFormat, bufferCount, bufferLength)
        {
        }
        public DSStreamPlayer(DeviceInformation devInfo, SlimDX.Multimedia.WaveFormat waveFormat, int bufferCount, TimeSpan bufferLength, INotificationManager notifyMan)
            : base(devInfo, waveFormat, bufferCount, bufferLength, notifyMan)
        {

        }

        ~DSStreamPlayer() { Dispose(); }

        public new void Dispose()
        {
            GC.SuppressFinalize(this); base.Dispose();
        }

        /// <summary>
        /// First-in, first-out queue of pending bytes; Write and RequestData lock it while using
        /// it.
        /// </summary>
        LinkedListStream outputStream = new LinkedListStream();

        public void Write(byte[] data)
        {
            // The notification thread reads the queue while callers write to it.
            lock (outputStream) { outputStream.Write(data); }
        }

        bool stopWhenStreamEmpty = false;
        /// <summary>
        /// Offset of the last segment that received queued data.
        /// </summary>
        int lastPositionWithData = 0;

        bool isPlaying = false;
        bool hasDataToPlay = false;

        /// <summary>
        /// Restarts at byte 0 in looping mode and cancels any pending StopWhenEmpty.
        /// </summary>
        public void Start()
        {
            lock (this)
            {
                this.SoundBuffer.Play(0, PlayFlags.Looping);
                this.isPlaying = true;
                this.stopWhenStreamEmpty = false;
            }
        }

        public void StopWhenEmpty()
        {
            this.stopWhenStreamEmpty = true;
        }

        public void Stop()
        {
            try
            {
                SoundBuffer.Stop();
            }
            catch (Exception ex)
            {
            }
            // OnPlayerStopped is raised only when leaving the playing state, so repeated Stop
            // calls raise it once.
            if (isPlaying)
            {
                isPlaying = false;
                if (OnPlayerStopped != null)
                {
                    this.OnPlayerStopped(this);
                }
            }
        }

        public bool HasDataToPlay()
        {
            return (this.hasDataToPlay && this.isPlaying);
        }

        /// <summary>
        /// Requests only the shortfall, e.g. 4410 needed with 1000 queued asks for 3410, then reads
        /// up to dataLen. Bytes left unfilled stay zero, which is silence for the 16-bit samples
        /// DSPlayer requires.
        /// </summary>
        private int RequestData(out byte[] data, int dataLen)
        {
            if (outputStream.Length < dataLen && stopWhenStreamEmpty == false && OnBufferNeedsData != null)
            {
                OnBufferNeedsData(this, (int)(dataLen - outputStream.Length));
            }
            data = new byte[dataLen];
            lock (outputStream) { return outputStream.Read(data, 0, dataLen); }
        }

        protected override void OnNotificationCallback(NotificationPosition pos)
        {
            try
            {
                WriteNewDataToBuffer(pos);
            }
            catch (Exception ex)
            {
            }
        }

        private void WriteNewDataToBuffer(NotificationPosition pos)
        {
            int bufferLen = this.NotifyPosCollection.GetBufferSizeInBytes();
            byte[] buffer;
            if (RequestData(out buffer, bufferLen) > 0)
            {
                lastPositionWithData = pos.Offset;
                hasDataToPlay = true;
            }
            else if (lastPositionWithData == pos.Offset)
            {
                // Nothing was read and this is the segment that last got data, so a full lap has
                // passed writing zeros to every segment and the player counts as empty.
                hasDataToPlay = false;
                if (stopWhenStreamEmpty)
                {
                    Stop();
                }
            }

            if (SoundBuffer != null)
            {
                // Writes the segment ending at pos.Offset even when it is all zeros, so earlier
                // audio is not played again.
                SoundBuffer.Write(buffer, pos.Offset - bufferLen + 1, 0);
            }
        }
    }
}
