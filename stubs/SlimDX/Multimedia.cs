// A stand-in for SlimDX.Multimedia, holding only what SlimDirectSoundAudio and its example call.
// WaveStream hands the reading of the .wav file on to NAudio's WaveFileReader.
using System;
using NAudio.Wave;

namespace SlimDX.Multimedia
{
    public enum WaveFormatTag : short
    {
        Pcm = 1
    }

    public class WaveFormat
    {
        public WaveFormatTag FormatTag { get; set; }
        public short Channels { get; set; }
        public int SamplesPerSecond { get; set; }
        public int AverageBytesPerSecond { get; set; }
        public short BlockAlignment { get; set; }
        public short BitsPerSample { get; set; }
    }

    /// <summary>
    /// The sound data of a .wav file, read from its start.
    /// </summary>
    public class WaveStream : IDisposable
    {
        readonly WaveFileReader reader;

        public WaveStream(string path)
        {
            reader = new WaveFileReader(path);
            Format = new WaveFormat()
            {
                FormatTag = (WaveFormatTag)reader.WaveFormat.Encoding,
                Channels = (short)reader.WaveFormat.Channels,
                SamplesPerSecond = reader.WaveFormat.SampleRate,
                AverageBytesPerSecond = reader.WaveFormat.AverageBytesPerSecond,
                BlockAlignment = (short)reader.WaveFormat.BlockAlign,
                BitsPerSample = (short)reader.WaveFormat.BitsPerSample
            };
        }

        public WaveFormat Format { get; private set; }

        /// <summary>
        /// Bytes of sound data, the header left out.
        /// </summary>
        public long Length
        {
            get { return reader.Length; }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            return reader.Read(buffer, offset, count);
        }

        public void Dispose()
        {
            reader.Dispose();
        }
    }
}
