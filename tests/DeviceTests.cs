/*
 * Plays and records through the file-backed sound device, then checks what reached the files.
 * Played bytes are appended to the temp file DIRECTSOUND_OUT names, and captured bytes are read
 * from the temp file DIRECTSOUND_IN names. UseOutput and UseInput point those variables at fresh
 * temp files before each job, because a buffer reads DIRECTSOUND_OUT when it starts playing and
 * DIRECTSOUND_IN on its first capture start. ReadOutput copies the output file so it can be
 * compared with the bytes given. Several tests wait a fixed time longer than the sound lasts and
 * only then check.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using NAudio.Wave;
using SlimDX.DirectSound;
using SlimDirectSoundAudio;
using Xunit;

// The tests share DSPlayer.WindowHandle and the variables DIRECTSOUND_OUT and DIRECTSOUND_IN.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SlimDirectSoundAudio.Tests
{
    static class TestHost
    {
        /// <summary>
        /// The test runner keeps pool threads of its own blocked, and a notification handed to the
        /// pool would wait for a new thread, longer than a block lasts.
        /// </summary>
        [ModuleInitializer]
        internal static void MakeRoomInThePool()
        {
            // The pool creates threads up to this minimum as soon as they are needed: 16 worker
            // and 16 I/O threads.
            ThreadPool.SetMinThreads(16, 16);
        }
    }

    /// <summary>
    /// Each job played or recorded on the stand-in device: 8000 Hz 16-bit mono, 16000 bytes a second.
    /// </summary>
    public class DeviceTests
    {
        public static readonly PCMWaveFormat Format = new PCMWaveFormat(8000, 16, 1);
        /// <summary>
        /// 800 bytes.
        /// </summary>
        public static readonly TimeSpan Block = TimeSpan.FromMilliseconds(50);

        public DeviceTests()
        {
            // xUnit makes a new instance for every test, so the handle is set again before each
            // one, including after the RuleTests test that sets it to zero.
            DSPlayer.WindowHandle = Process.GetCurrentProcess().Handle;
        }

        [Fact]
        public void WavePlayerPlaysTheClipAndFromHalfwayOnlyItsSecondHalf()
        {
            // 1600 bytes is 0.1 s at 16000 bytes a second.
            byte[] clip = Bytes(1600);
            string output = UseOutput();
            using (DSWavePlayer player = new DSWavePlayer(new DeviceInformation(), clip, Format))
            {
                player.PlayAndWait(TimeSpan.FromSeconds(5));
                // Only the clip may be in the file: a buffer that is not looping stops at its last
                // byte, so nothing follows the clip.
                Assert.Equal(clip, ReadOutput(output));

                // A fresh file, so only the second play is compared; the buffer reads
                // DIRECTSOUND_OUT again when Play is called.
                output = UseOutput();
                // Half of 1600 bytes starts the play at byte 800; the 500 ms sleep is far longer
                // than the 50 ms that is left.
                player.Play(0.5f);
                Thread.Sleep(500);
                Assert.Equal(clip.Skip(800), ReadOutput(output));
            }
        }

        [Fact]
        public void WavePlayerMadeFromAWaveStreamTakesItsLength()
        {
            string path = Path.GetTempFileName();
            using (WaveFileWriter writer = new WaveFileWriter(path, new NAudio.Wave.WaveFormat(8000, 16, 1)))
            {
                // 4000 bytes at 16000 bytes a second is 0.25 s, the length GetLength must give.
                writer.Write(Bytes(4000), 0, 4000);
            }
            using (SlimDX.Multimedia.WaveStream waveStream = new SlimDX.Multimedia.WaveStream(path))
            using (DSWavePlayer player = new DSWavePlayer(new DeviceInformation(), waveStream))
            {
                Assert.Equal(TimeSpan.FromSeconds(0.25), player.GetLength());
            }
        }

        [Fact]
        public void StreamPlayerPlaysWrittenBytesAfterAPassOfSilenceAndStopsOnceWhenEmpty()
        {
            byte[] data = Bytes(2000);
            string output = UseOutput();
            List<int> asked = new List<int>();
            int stops = 0;
            // Two blocks of 800 bytes make a 1600-byte buffer.
            using (DSStreamPlayer player = new DSStreamPlayer(Format, 2, Block))
            {
                // The third block finds 400 bytes queued: the player asks for the other 400.
                player.OnBufferNeedsData += (p, bytes) => { asked.Add(bytes); player.StopWhenEmpty(); };
                player.OnPlayerStopped += p => Interlocked.Increment(ref stops);
                player.Write(data);
                player.Start();
                // 800 ms is 12800 bytes of play, enough to cover the 3600 bytes checked and the
                // stop.
                Thread.Sleep(800);

                Assert.Equal(new[] { 400 }, asked);
                Assert.Equal(1, stops);
                byte[] played = ReadOutput(output);
                // First comes one pass over both blocks, 1600 bytes of silence, then the 2000
                // written bytes: two full blocks and 400 bytes of the third.
                Assert.Equal(new byte[1600].Concat(data), played.Take(3600));
                // Anything the cursor passes after the data, including the other 400 bytes of the
                // third block, must be silence.
                Assert.All(played.Skip(3600), b => Assert.Equal(0, b));
            }
        }

        [Fact]
        public void StreamPlayerPlaysInOrderWhatIsWrittenWhileItPlays()
        {
            byte[] data = Bytes(16000);
            string output = UseOutput();
            ManualResetEvent stopped = new ManualResetEvent(false);
            using (DSStreamPlayer player = new DSStreamPlayer(Format, 2, Block))
            {
                player.OnPlayerStopped += p => stopped.Set();
                player.Start();
                for (int i = 0; i < data.Length; i += 2)
                {
                    // Two bytes are one 16-bit frame. The spin lets playback overtake the writes,
                    // so silence gets played between them.
                    player.Write(new[] { data[i], data[i + 1] });
                    Thread.SpinWait(200);
                }
                player.StopWhenEmpty();
                Assert.True(stopped.WaitOne(5000));
            }
            // Bytes never returns 0, so removing zeros removes exactly the silence played while no
            // data was queued. The written bytes must remain, in order.
            Assert.Equal(data, ReadOutput(output).Where(b => b != 0));
        }

        [Fact]
        public void RecorderHandsBackTheMicrophoneBlockByBlockUntilStopped()
        {
            byte[] mic = Bytes(2400);
            // 2400 bytes fill exactly three blocks of 800. Past the end of the file, the capture
            // buffer fills with zeros.
            UseInput(mic);
            List<byte[]> blocks = new List<byte[]>();
            using (DSRecorder recorder = new DSRecorder(Format, 2, Block))
            {
                recorder.OnRecordData += data =>
                {
                    blocks.Add(data);
                    if (blocks.Count == 3) { recorder.Stop(); }
                };
                recorder.Start();
                // 500 ms is 8000 bytes of capture, so any block handed back after Stop would
                // appear as a fourth entry.
                Thread.Sleep(500);
            }

            Assert.Equal(new[] { 800, 800, 800 }, blocks.Select(b => b.Length));
            Assert.Equal(mic, blocks.SelectMany(b => b));
        }

        [Fact]
        public void MicPlaybackPlaysWhatTheMicrophoneHearsUntilDisposed()
        {
            byte[] mic = Bytes(1600);
            UseInput(mic);
            string output = UseOutput();
            using (DedicatedThreadNotificationManager manager = new DedicatedThreadNotificationManager())
            {
                MicPlayback playback = new MicPlayback(Format, Block, manager);
                Stopwatch waited = Stopwatch.StartNew();
                // Latin1 maps each byte to one character, so Contains finds the microphone bytes
                // as one unbroken run anywhere in the output.
                while (!Latin1(ReadOutput(output)).Contains(Latin1(mic)) && waited.ElapsedMilliseconds < 5000)
                {
                    Thread.Sleep(50);
                }
                Assert.Contains(Latin1(mic), Latin1(ReadOutput(output)));

                // After Dispose, the file must stop growing: at 16000 bytes a second, the 200 ms
                // wait would otherwise add about 3200 bytes.
                playback.Dispose();
                long played = new FileInfo(output).Length;
                Thread.Sleep(200);
                Assert.Equal(played, new FileInfo(output).Length);
                // Dispose must also remove every position it added to the manager.
                Assert.Equal(0, manager.Count());
            }
        }

        /// <summary>
        /// Distinct, never silent bytes.
        /// </summary>
        static byte[] Bytes(int count)
        {
            // Values run from 1 to 251 and repeat every 251 bytes, so they are distinct only
            // within one run of 251.
            return Enumerable.Range(0, count).Select(i => (byte)(i % 251 + 1)).ToArray();
        }

        static string Latin1(byte[] bytes)
        {
            return Encoding.Latin1.GetString(bytes);
        }

        static string UseOutput()
        {
            // GetTempFileName creates the file empty, so ReadOutput works even when nothing has
            // been played.
            string path = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("DIRECTSOUND_OUT", path);
            return path;
        }

        static void UseInput(byte[] bytes)
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, bytes);
            Environment.SetEnvironmentVariable("DIRECTSOUND_IN", path);
        }

        static byte[] ReadOutput(string path)
        {
            // ReadWrite sharing lets the file be read while the buffer may still be appending to
            // it.
            using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (MemoryStream copy = new MemoryStream())
            {
                file.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }
}
