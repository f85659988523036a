/*
 * Builds a PCM WaveFormat from rate, bit depth and channels, deriving the rest: 44100 Hz, 16 bits
 * and 2 channels give 4-byte frames and 176400 bytes per second.
 */
using SlimDX.Multimedia;
using SlimDX;

namespace SlimDirectSoundAudio
{
    public class PCMWaveFormat : WaveFormat
    {
        public PCMWaveFormat(int samplesPerSecond, short bitsPerSample, short channels)
        {
            this.FormatTag = WaveFormatTag.Pcm;
            this.SamplesPerSecond = samplesPerSecond;
            this.BitsPerSample = bitsPerSample;
            this.Channels = channels;
            this.BlockAlignment = (short)((this.BitsPerSample * this.Channels) / 8);
            this.AverageBytesPerSecond = this.BlockAlignment * this.SamplesPerSecond;
        }
    }
}
