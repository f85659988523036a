/*
 * Declares a callback type that takes a single byte array.
 */
namespace SlimDirectSoundAudio
{
    public delegate void OnRecordDataDel(byte[] data);
}
