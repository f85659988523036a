// A stand-in for SlimDX.DirectSound's buffers: the bytes a playing buffer's cursor passes are
// appended to the file named by DIRECTSOUND_OUT, and the bytes a capturing buffer's cursor passes
// are filled from the file named by DIRECTSOUND_IN (see README.md). It holds only what
// SlimDirectSoundAudio calls.
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using SlimDX.Multimedia;

namespace SlimDX.DirectSound
{
    public class SoundBuffer : IDisposable
    {
        static readonly object outputLock = new object();
        readonly RealTimeCursor cursor;
        string outputPath;

        internal SoundBuffer(SoundBufferDescription description)
        {
            cursor = new RealTimeCursor(description.SizeInBytes, description.Format, Played);
        }

        /// <summary>
        /// These values are only stored; nothing scales the bytes written to the file, unlike a
        /// SlimDX buffer, which plays its data softer or panned.
        /// </summary>
        public int Volume { get; set; }
        public int Pan { get; set; }

        public int CurrentPlayPosition
        {
            get { return cursor.Position; }
            set { cursor.Position = value; }
        }

        /// <summary>
        /// The positions are replaced at any time, even while playing, unlike DirectSound, which
        /// refuses the call while the buffer plays.
        /// </summary>
        public void SetNotificationPositions(NotificationPosition[] positions)
        {
            cursor.Notifications = positions;
        }

        /// <summary>
        /// The flags are ignored, and the data is always copied to bufferOffset, unlike SlimDX,
        /// where lock flags can change which part of the buffer is written.
        /// </summary>
        public void Write(byte[] data, int bufferOffset, LockFlags flags)
        {
            cursor.Write(data, bufferOffset);
        }

        /// <summary>
        /// Plays from the current position; the output file is the one DIRECTSOUND_OUT names now.
        /// </summary>
        public void Play(int priority, PlayFlags flags)
        {
            outputPath = Environment.GetEnvironmentVariable("DIRECTSOUND_OUT");
            cursor.Start((flags & PlayFlags.Looping) != 0);
        }

        public void Stop()
        {
            cursor.Stop();
        }

        public void Dispose()
        {
            cursor.Stop();
        }

        void Played(byte[] bytes, int offset, int count)
        {
            if (outputPath == null) { return; }
            lock (outputLock)
            {
                using (FileStream file = new FileStream(outputPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    file.Write(bytes, offset, count);
                }
            }
        }
    }

    public class SecondarySoundBuffer : SoundBuffer
    {
        /// <summary>
        /// The DirectSound object is ignored, so the buffer is not tied to any device object,
        /// unlike SlimDX, where the buffer is created on that device.
        /// </summary>
        public SecondarySoundBuffer(DirectSound directSound, SoundBufferDescription description)
            : base(description)
        {
        }
    }

    public class CaptureBuffer : IDisposable
    {
        readonly RealTimeCursor cursor;
        Stream input;

        public CaptureBuffer(DirectSoundCapture capture, CaptureBufferDescription description)
        {
            cursor = new RealTimeCursor(description.BufferBytes, description.Format, Captured);
        }

        public bool Capturing
        {
            get { return cursor.Running; }
        }

        public void SetNotificationPositions(NotificationPosition[] positions)
        {
            cursor.Notifications = positions;
        }

        /// <summary>
        /// The first Start opens the file DIRECTSOUND_IN names; later ones go on where it left off.
        /// </summary>
        public void Start(bool looping)
        {
            string inputPath = Environment.GetEnvironmentVariable("DIRECTSOUND_IN");
            if (input == null && inputPath != null)
            {
                input = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            cursor.Start(looping);
        }

        public void Stop()
        {
            cursor.Stop();
        }

        public void Read<T>(T[] data, int startIndex, int count, int bufferOffset) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));
            cursor.Read(data, startIndex * size, count * size, bufferOffset);
        }

        public void Dispose()
        {
            cursor.Stop();
            if (input != null) { input.Dispose(); }
        }

        void Captured(byte[] bytes, int offset, int count)
        {
            int filled = 0;
            int read = 1;
            while (input != null && filled < count && read > 0)
            {
                read = input.Read(bytes, offset + filled, count - filled);
                filled += read;
            }
            Array.Clear(bytes, offset + filled, count - filled);
        }
    }

    /// <summary>
    /// Moves a cursor through a buffer's bytes in real time, at the format's AverageBytesPerSecond
    /// in whole frames. Each stretch it passes is handed on, then the Event of each position whose
    /// Offset lies in it is set. A looping cursor wraps around; another stops after the last byte.
    /// </summary>
    class RealTimeCursor
    {
        const int TICK_MS = 5;
        readonly byte[] bytes;
        readonly WaveFormat format;
        readonly Action<byte[], int, int> pass;
        NotificationPosition[] notifications = new NotificationPosition[0];
        int position = 0;
        bool looping = false;
        /// <summary>
        /// The thread that moves the cursor, null while it stands.
        /// </summary>
        Thread mover = null;

        public RealTimeCursor(int sizeInBytes, WaveFormat format, Action<byte[], int, int> pass)
        {
            this.bytes = new byte[sizeInBytes];
            this.format = format;
            this.pass = pass;
        }

        public NotificationPosition[] Notifications
        {
            set { lock (this) { notifications = value; } }
        }

        public int Position
        {
            get { lock (this) { return position; } }
            set { lock (this) { position = value; } }
        }

        public bool Running
        {
            get { lock (this) { return mover != null; } }
        }

        public void Start(bool looping)
        {
            lock (this)
            {
                this.looping = looping;
                if (mover == null)
                {
                    mover = new Thread(Run);
                    mover.IsBackground = true;
                    mover.Start();
                }
            }
        }

        public void Stop()
        {
            lock (this) { mover = null; }
        }

        public void Write(byte[] data, int bufferOffset)
        {
            lock (this) { Array.Copy(data, 0, bytes, bufferOffset, data.Length); }
        }

        public void Read(Array data, int dataOffset, int count, int bufferOffset)
        {
            lock (this) { Buffer.BlockCopy(bytes, bufferOffset, data, dataOffset, count); }
        }

        void Run()
        {
            Stopwatch clock = Stopwatch.StartNew();
            long passed = 0;
            while (true)
            {
                Thread.Sleep(TICK_MS);
                lock (this)
                {
                    if (mover != Thread.CurrentThread) { return; }
                    long due = (long)(clock.Elapsed.TotalSeconds * format.AverageBytesPerSecond) / format.BlockAlignment * format.BlockAlignment;
                    Advance((int)(due - passed));
                    passed = due;
                }
            }
        }

        void Advance(int count)
        {
            while (count > 0 && mover != null)
            {
                int stretch = Math.Min(count, bytes.Length - position);
                pass(bytes, position, stretch);
                foreach (NotificationPosition notify in notifications)
                {
                    if (notify.Offset >= position && notify.Offset < position + stretch) { notify.Event.Set(); }
                }
                position += stretch;
                count -= stretch;
                if (position == bytes.Length)
                {
                    position = 0;
                    if (!looping) { mover = null; }
                }
            }
        }
    }
}
