using System;
using System.Diagnostics;
using System.Threading;
using SlimDX.DirectSound;
using SlimDX.Multimedia;
using SlimDirectSoundAudio;

namespace SlimDirectSoundAudio.Example
{
    /// <summary>
    /// Lists the devices, then plays a .wav file once whole and once streamed.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // A console program has no main window, so it hands DirectSound its process's handle.
            DSPlayer.WindowHandle = Process.GetCurrentProcess().Handle;

            foreach (DeviceInformation device in DSPlayer.GetDevices())
            {
                Console.WriteLine("Playback device: " + device.Description);
            }
            foreach (DeviceInformation device in DSRecorder.GetDevices())
            {
                Console.WriteLine("Capture device: " + device.Description);
            }

            using (WaveStream waveStream = new WaveStream(args[0]))
            {
                DSWavePlayer wavePlayer = new DSWavePlayer(new DeviceInformation(), waveStream);
                Console.WriteLine("Playing " + args[0] + ", " + wavePlayer.GetLength());
                wavePlayer.PlayAndWait(wavePlayer.GetLength() + TimeSpan.FromSeconds(5));
                wavePlayer.Dispose();
            }

            // The player read its stream to the end, so the bytes to stream come from a new one.
            byte[] clip;
            WaveFormat format;
            using (WaveStream waveStream = new WaveStream(args[0]))
            {
                format = waveStream.Format;
                clip = new byte[waveStream.Length];
                waveStream.Read(clip, 0, clip.Length);
            }

            Console.WriteLine("Streaming the same bytes");
            ManualResetEvent stopped = new ManualResetEvent(false);
            DSStreamPlayer streamPlayer = new DSStreamPlayer(format, 2, TimeSpan.FromMilliseconds(100));
            streamPlayer.OnPlayerStopped += player => stopped.Set();
            streamPlayer.Write(clip);
            streamPlayer.Start();
            streamPlayer.StopWhenEmpty();
            stopped.WaitOne();
            streamPlayer.Dispose();
            Console.WriteLine("Done");
        }
    }
}
