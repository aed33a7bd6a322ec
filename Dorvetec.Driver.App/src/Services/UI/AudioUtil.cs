/*
 * Plays three fixed sound clips, each through its own static player. Each player is created and
 * loaded on its first call and then reused, so only the first play of each clip pays the loading
 * cost.
 */
using Plugin.SimpleAudioPlayer;

namespace Dorvetec.Driver.App.Services.UI
{
    public static class AudioUtil
    {
        static ISimpleAudioPlayer _success;
        static ISimpleAudioPlayer _warning;
        static ISimpleAudioPlayer _beep;

        public static void Success()
        {
            if (_success == null)
            {
                _success = CrossSimpleAudioPlayer.CreateSimpleAudioPlayer();
                _success.Load("barcode_beep.wav");
            }

            // Later calls skip loading and play the clip already held by this shared player.
            _success.Play();
        }

        public static void Warn()
        {
            if (_warning == null)
            {
                _warning = CrossSimpleAudioPlayer.CreateSimpleAudioPlayer();
                _warning.Load("error-beep.wav");
            }

            _warning.Play();
        }

        public static void Beep()
        {
            if (_beep == null)
            {
                _beep = CrossSimpleAudioPlayer.CreateSimpleAudioPlayer();
                _beep.Load("short_beep.wav");
            }

            _beep.Play();
        }
    }
}
