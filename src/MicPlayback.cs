using System;
using SlimDX.DirectSound;
using SlimDX.Multimedia;
using SlimDX;

namespace SlimDirectSoundAudio
{
    /// <summary>
    /// Generates an Audio playback through one Direct sound device for recording and playback.
    /// </summary>
    public class MicPlayback : IDisposable
    {
        /// <summary>
        /// Each recorded block is queued straight into the player.
        /// </summary>
        DSRecorder recorder;
        DSStreamPlayer player;

        public MicPlayback(WaveFormat waveFormat) : this(waveFormat, TimeSpan.FromMilliseconds(100), ThreadPoolNotificationManager.Instance)
        {
        }

        /// <summary>
        /// create a mic playback
        /// </summary>
        /// <param name="waveFormat">wave format</param>
        /// <param name="bufferLen">buffer length</param>
        /// <param name="notifyMan">notification manager</param>
        public MicPlayback(WaveFormat waveFormat, TimeSpan bufferLen, INotificationManager notifyMan)
        {
            // Uses three capture blocks and two playback blocks, all of length bufferLen, sharing
            // one notification manager.
            this.recorder = new DSRecorder(new DeviceInformation(), waveFormat, 3, bufferLen, notifyMan);
            // Subscribing before Start means no block is missed.
            this.recorder.OnRecordData += new OnRecordDataDel(rec_OnRecordData);

            this.player = new DSStreamPlayer(new DeviceInformation(), waveFormat, 2, bufferLen, notifyMan);

            // Until recorded data arrives, the player's refills write silence.
            this.recorder.Start();
            this.player.Start();
        }

        /// <summary>
        /// create a mic playback
        /// </summary>
        /// <param name="deviceInfo">deviceinformation object</param>
        /// <param name="waveFormat">the wav format</param>
        /// <param name="bufferLen">the length of the buffer</param>
        /// <param name="notifyMan">the notification manager</param>
        public MicPlayback(DeviceInformation deviceInfo, WaveFormat waveFormat, TimeSpan bufferLen, INotificationManager notifyMan)
        {
            // The recorder always uses the default capture device; deviceInfo selects only the
            // playback device.
            this.recorder = new DSRecorder(new DeviceInformation(), waveFormat, 3, bufferLen, notifyMan);
            this.recorder.OnRecordData += new OnRecordDataDel(rec_OnRecordData);

            this.player = new DSStreamPlayer(deviceInfo, waveFormat, 2, bufferLen, notifyMan);

            this.recorder.Start();
            this.player.Start();      
        }

        /// <summary>
        /// Changes only the playback volume, not the recording level.
        /// </summary>
        public double Volume
        {
            get
            {
                return player.Volume;
            }

            set
            {
                player.Volume = value;
            }
        }

        /// <summary>
        /// Stops recording and playback, and releases both devices and their notifications.
        /// </summary>
        public void Dispose()
        {
            recorder.Dispose();
            player.Dispose();
        }

        /// <summary>
        /// Runs on the recorder's notification thread. Write queues a copy of the block.
        /// </summary>
        private void rec_OnRecordData(byte[] data)
        {
            player.Write(data);
        }
    }

}
