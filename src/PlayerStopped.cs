/*
 * Declares a callback type that receives the DSPlayer it concerns.
 */
namespace SlimDirectSoundAudio
{
    public delegate void PlayerStopped(DSPlayer player);
}
