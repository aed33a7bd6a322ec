// Stand-in for the Plugin.SimpleAudioPlayer package: a played sound is recorded in CrossSimpleAudioPlayer.Played.
using System;
using System.Collections.Generic;

namespace Plugin.SimpleAudioPlayer
{
    public interface ISimpleAudioPlayer
    {
        bool Load(string fileName);

        void Play();
    }

    public static class CrossSimpleAudioPlayer
    {
        /// <summary>The file names of the sounds played, newest last.</summary>
        public static List<string> Played { get; } = new List<string>();

        public static event Action Changed;

        public static ISimpleAudioPlayer CreateSimpleAudioPlayer() => new Player();

        class Player : ISimpleAudioPlayer
        {
            string file;

            public bool Load(string fileName)
            {
                // Accepts any name without opening a file, where the plugin returns false when the
                // sound cannot be loaded.
                file = fileName;
                return true;
            }

            public void Play()
            {
                if (file == null)
                {
                    return;
                }
                lock (Played)
                {
                    Played.Add(file);
                }
                Changed?.Invoke();
            }
        }
    }
}
