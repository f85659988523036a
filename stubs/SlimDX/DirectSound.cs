// A stand-in for SlimDX.DirectSound: one plain sound device whose speakers are the file named by
// DIRECTSOUND_OUT and whose microphone is the file named by DIRECTSOUND_IN (see README.md). It
// holds only what SlimDirectSoundAudio and its example call.
using System;
using System.Collections.ObjectModel;
using System.Threading;
using SlimDX.Multimedia;

namespace SlimDX.DirectSound
{
    public class DeviceInformation
    {
        public DeviceInformation()
        {
        }

        internal DeviceInformation(string description)
        {
            Description = description;
        }

        /// <summary>
        /// Guid.Empty is the default device, the only one there is.
        /// </summary>
        public Guid DriverGuid
        {
            get { return Guid.Empty; }
        }

        public string Description { get; private set; }

        internal static void CheckDevice(Guid device)
        {
            if (device != Guid.Empty) { throw new ArgumentException("No such sound device: " + device); }
        }
    }

    public class DeviceCollection : Collection<DeviceInformation>
    {
    }

    public enum CooperativeLevel
    {
        Priority = 2
    }

    [Flags]
    public enum BufferFlags
    {
        ControlPositionNotify = 0x1,
        GlobalFocus = 0x2,
        ControlVolume = 0x4,
        ControlFrequency = 0x8,
        ControlPan = 0x10,
        Software = 0x20,
        GetCurrentPosition2 = 0x40
    }

    [Flags]
    public enum PlayFlags
    {
        Looping = 0x1
    }

    /// <summary>
    /// SoundBuffer.Write is only called with no flags.
    /// </summary>
    [Flags]
    public enum LockFlags
    {
    }

    public class NotificationPosition
    {
        public int Offset { get; set; }
        /// <summary>
        /// Set by the device when its cursor passes Offset.
        /// </summary>
        public EventWaitHandle Event { get; set; }
    }

    public class SoundBufferDescription
    {
        public WaveFormat Format { get; set; }
        public BufferFlags Flags { get; set; }
        public int SizeInBytes { get; set; }
    }

    public class CaptureBufferDescription
    {
        public WaveFormat Format { get; set; }
        public int BufferBytes { get; set; }
        public bool WaveMapped { get; set; }
    }

    public class DirectSound : IDisposable
    {
        public DirectSound(Guid device)
        {
            DeviceInformation.CheckDevice(device);
        }

        public static DeviceCollection GetDevices()
        {
            return new DeviceCollection() { new DeviceInformation("Stand-in speakers (DIRECTSOUND_OUT)") };
        }

        public void SetCooperativeLevel(IntPtr windowHandle, CooperativeLevel level)
        {
            if (windowHandle == IntPtr.Zero) { throw new ArgumentException("A window handle is needed.", "windowHandle"); }
        }

        public void Dispose()
        {
        }
    }

    public class DirectSoundCapture : IDisposable
    {
        public DirectSoundCapture(Guid device)
        {
            DeviceInformation.CheckDevice(device);
        }

        public static DeviceCollection GetDevices()
        {
            return new DeviceCollection() { new DeviceInformation("Stand-in microphone (DIRECTSOUND_IN)") };
        }

        public void Dispose()
        {
        }
    }
}
