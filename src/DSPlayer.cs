/*
 * Plays audio through one looping DirectSound secondary buffer that is split into equal segments,
 * each with a notification event at its last byte. A constructor first builds the
 * NotificationPositionCollection, which registers those events with a notification manager. Init
 * then creates the device and a buffer sized from that collection, and attaches the positions to
 * it. When playback passes a segment end, the manager calls NotifyCallback, which forwards to the
 * subclass's OnNotificationCallback so it can refill that segment. Volume and Pan turn linear
 * values into the buffer's logarithmic hundredths-of-decibel units, and Dispose removes the
 * notifications before releasing the buffer and device.
 */
using System;
using SlimDX.Multimedia;
using SlimDX.DirectSound;
using System.Diagnostics;


namespace SlimDirectSoundAudio
{
    /// <summary>
    /// The basic implementation of a direct sound player.
    /// Inherit and override OnNotificationCallback and write data into SoundBuffer Here.
    /// </summary>
    public abstract class DSPlayer : IDisposable
    {
        /// <summary>
        /// Directsound resource
        /// </summary>
        protected DirectSound DirectSound { get; private set; }

        /// <summary>
        /// Contains the Directsound Notification positions you will need to write to when OnNotificationCallback occurs.
        /// </summary>
        protected NotificationPositionCollection NotifyPosCollection { get; private set; }

        /// <summary>
        /// This buffer will loop forever
        /// </summary>
        protected SoundBuffer SoundBuffer { get; private set; }

        /// <summary>
        /// once this is true, no Direct sound calls must be made
        /// </summary>
        public bool IsDisposed { get; set; }
        
        /// <summary>
        /// Set this for advanced sound controll of what windows is listening to your audio.
        /// </summary>
        public static IntPtr WindowHandle = IntPtr.Zero;

        /// <summary>
        /// Uses a default DeviceInformation and the shared ThreadPoolNotificationManager instance.
        /// </summary>
        public DSPlayer(WaveFormat waveFormat, int bufferCount, TimeSpan bufferLength)
            : this(new DeviceInformation(), waveFormat, bufferCount, bufferLength, ThreadPoolNotificationManager.Instance)
        {

        }

        public DSPlayer(DeviceInformation deviceInfo, WaveFormat waveFormat, int bufferCount, TimeSpan bufferLength, INotificationManager notificationManager)
        {
            // Built before Init because Initialize reads the wave format, the combined size and
            // the positions from this collection.
            this.NotifyPosCollection = new NotificationPositionCollection(
                waveFormat, bufferCount, bufferLength, notificationManager, NotifyCallback);
            Init(deviceInfo, waveFormat);
        }

        public DSPlayer(DeviceInformation deviceInfo, WaveFormat waveFormat, int bufferSizeInBytes, INotificationManager notificationManager)
        {
            // A single segment of the given byte size, so the whole buffer carries one
            // notification at its last byte; the size must be a multiple of the format's
            // BlockAlignment.
            this.NotifyPosCollection = new NotificationPositionCollection(waveFormat, 1, bufferSizeInBytes, notificationManager, NotifyCallback);
            Init(deviceInfo, waveFormat);
        }

        private void Init(DeviceInformation deviceInfo, WaveFormat waveFormat)
        {
            if (deviceInfo == null) { throw new NullReferenceException("Device"); }
            if (waveFormat.BitsPerSample != 16) { throw new Exception("16 BitsPerSample only supported"); }

            DirectSound = new DirectSound(deviceInfo.DriverGuid);
            // SetCooperativeLevel needs this handle; with no static WindowHandle and no main
            // window in the process it is zero and construction fails.
            IntPtr winPtr = GetWindowHandle();

            if (winPtr == IntPtr.Zero)
            {
                throw new Exception("WindowHandle is 0");
            }

            try
           {
                Initialize(deviceInfo, waveFormat, winPtr);
            }
            catch (Exception ex)
            {
                // Releases the device and notifications already created, then rethrows.
                this.Dispose();
                throw ex;
            }
            // Set only after the buffer exists because both setters write to SoundBuffer; Volume 1
            // maps to 0 (no attenuation) and Pan 0 to centre.
            Volume = 1;
            Pan = 0.0f;
        }
        ~DSPlayer() { Dispose(); }
        public bool isDisposing = false;
        /// <summary>
        /// Stops the buffer first and ignores any failure, then sets IsDisposed before removing
        /// notifications so a callback still in flight returns early in NotifyCallback. The buffer
        /// and device are released last, and because each reference is nulled, a second call does
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
            if (SoundBuffer != null)
            {
                try { SoundBuffer.Stop(); }
                catch
                {

                }
            }
            IsDisposed = true;
            if (NotifyPosCollection != null)
            {
                NotifyPosCollection.Dispose();
                NotifyPosCollection = null;
            }

            if (SoundBuffer != null)
            {
                SoundBuffer.Dispose();
                SoundBuffer = null;
            }

            if (DirectSound != null)
            {
                DirectSound.Dispose();
                DirectSound = null;
            }
        }

        /// <summary>
        /// Prefers the static WindowHandle; otherwise uses the process's main window handle, which
        /// is zero for a process without a main window.
        /// </summary>
        private IntPtr GetWindowHandle()
        {
            if (DSPlayer.WindowHandle != System.IntPtr.Zero)
            {
                return DSPlayer.WindowHandle;
            }
            return Process.GetCurrentProcess().MainWindowHandle;
        }

        private void Initialize(DeviceInformation deviceInfo, WaveFormat waveFormat, IntPtr winPtr)
        {
            // Priority level on the given window; the GlobalFocus flag below keeps the buffer
            // audible while another window has focus.
            DirectSound.SetCooperativeLevel(winPtr, CooperativeLevel.Priority);

            SoundBufferDescription desc = new SoundBufferDescription();
            desc.Format = NotifyPosCollection.WaveFormat;
            desc.Flags = BufferFlags.ControlPositionNotify | BufferFlags.GlobalFocus | BufferFlags.ControlVolume | BufferFlags.ControlFrequency | BufferFlags.ControlPan | BufferFlags.Software | BufferFlags.GetCurrentPosition2;
            // Covers all segments, e.g. 3 segments of 17640 bytes give 52920 bytes.
            desc.SizeInBytes = NotifyPosCollection.GetCombinedBufferSizeInBytes();

            SoundBuffer = new SecondarySoundBuffer(DirectSound, desc);
            // Playback passing a segment's last byte signals that segment's event.
            SoundBuffer.SetNotificationPositions(NotifyPosCollection.NotificationPositions);
        }

        public static DeviceCollection GetDevices()
        {
            return DirectSound.GetDevices();
        }

        double volume = 0;

        /// <summary>
        /// Volume from silence to full, this is logrithmic scale to feel like linear.
        /// </summary>
        public double Volume
        {
            get
            {
                return volume;
            }
            set
            {
                // Out-of-range input is clamped, e.g. 1.5 is stored and applied as 1.
                value = Clamp(value, 0, 1);
                volume = value;
                SoundBuffer.Volume = FloatToLog(value);
            }
        }

        double pan = 0;

        public double Pan
        {
            get
            {
                return pan;
            }
            set
            {
                value = Clamp(value, -1, 1);
                pan = value;
                // Level of the quieter side: the farther from centre, the lower it is.
                double real = (1.0 - Math.Abs(value));

                if (value == 0)
                {
                    SoundBuffer.Pan = 0;
                    return;
                }
                else if (value < 0)
                {
                    // A negative value pans left: FloatToLog returns a non-positive attenuation,
                    // e.g. -0.5 gives real 0.5 and Pan -752, and -1 gives -10000, fully left.
                    SoundBuffer.Pan = FloatToLog(real);
                    return;
                }
                else if (value > 0)
                {
                    // Mirrors the left case with a positive Pan, e.g. 0.5 gives 752 toward the
                    // right.
                    SoundBuffer.Pan = -FloatToLog(real);
                    return;
                }
            }
        }

        const int VOLUME_MIN = -10000;
        const int VOLUME_MAX = 0;
        const int PAN_MAX = 10000;
        const int PAN_MIN = -10000;

        /// <summary>
        /// Maps 0..1 onto -10000..0 as -10000 + 2500 × log10(10000 × value): 1 gives 0, 0.5 gives
        /// about -752 and 0.0001 gives -10000. An input of 0 makes Log10 return negative infinity,
        /// which the outer clamp turns into -10000.
        /// </summary>
        private int FloatToLog(double value)
        {
            var n = 10000d;
            value = Clamp(value, 0, 1);
            return (int)Clamp(VOLUME_MIN + ((VOLUME_MAX - VOLUME_MIN) / Math.Log10(n)) * Math.Log10(n * value), VOLUME_MIN, VOLUME_MAX);
        }

        /// <summary>
        /// The louder side becomes Volume, and the ratio of the quieter side to the louder side
        /// sets Pan. For example, left 0.5 and right 1 give Volume 1 and Pan 0.5, and left 1 and
        /// right 0.25 give Pan -0.75. Both zero take the equal branch, so no division by zero
        /// occurs.
        /// </summary>
        public void SetLeftRightVolume(double left, double right)
        {
            left = Clamp(left, 0, 1);
            right = Clamp(right, 0, 1);

            Volume = Math.Max(left, right);

            if (left == right)
            {
                Pan = 0d;
            }
            else if (left < right)
            {
                Pan = (1.0 - (left / right));
            }
            else
            {
                Pan = (right / left) - 1.0;
            }
        }

        private static T Clamp<T>(T value, T min, T max) where T : IComparable<T>
        {
            T result = value;
            if (value.CompareTo(max) > 0)
                result = max;
            if (value.CompareTo(min) < 0)
                result = min;
            return result;
        }
        private void CheckForDisposed()
        {
            if (IsDisposed) { throw new Exception("Operation cannot be performed after dispose."); }
        }

        public int CurrentPositionInBytes()
        {
            CheckForDisposed();
            // A byte offset inside the looping buffer, so it wraps back to 0 on each lap.
            return SoundBuffer.CurrentPlayPosition;
        }
        public int CurrentPositionInSamples()
        {
            // Divides by BlockAlignment to count frames: 16-bit stereo has 4 bytes per frame, so
            // byte 4000 is sample 1000.
            return CurrentPositionInBytes() / this.NotifyPosCollection.WaveFormat.BlockAlignment;
        }        

        public float CurrentPositionInPercent()
        {
            // Fraction of the whole buffer from 0 to just under 1, e.g. byte 26460 of 52920 gives
            // 0.5.
            return (float)CurrentPositionInBytes() / this.NotifyPosCollection.GetCombinedBufferSizeInBytes();
        }

        /// <summary>
        /// Runs on the notification manager's thread; exceptions from the subclass are swallowed
        /// here so they never reach that thread.
        /// </summary>
        private void NotifyCallback(NotificationPosition pos)
        {
            if (IsDisposed == true) { return; }
            try
            {
                OnNotificationCallback(pos);
            }
            catch
            {

            }
        }
        /// <summary>
        /// Subclasses refill the segment whose last byte is pos.Offset.
        /// </summary>
        protected abstract void OnNotificationCallback(NotificationPosition pos);
    }
}
