/*
 * Declares the callback type that receives a DSPlayer and a byte count.
 */
namespace SlimDirectSoundAudio
{
    public delegate void BufferNeedsData(DSPlayer player, int bytesToFillBuffer);
}
