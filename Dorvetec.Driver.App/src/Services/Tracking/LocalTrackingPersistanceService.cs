/*
 * Keeps a plain-text log of tracked positions in the app data directory, one line per fix. Before
 * each append it checks the file size and deletes the whole file once it is too large, so the log
 * restarts empty rather than being trimmed.
 */
using System.IO;
using Xamarin.Essentials;

namespace Dorvetec.Driver.App.Services.Tracking
{
    public static class LocalTrackingPersistanceService
    {
        private static string LogFileName => Path.Combine(FileSystem.AppDataDirectory, "TrackedLocations.txt");
        private static int MaxLogSizeMB = 5;

        public static void WriteLocationlog(Location location)
        {
            // Any failure while purging or appending is swallowed, so a lost entry never reaches
            // the caller.
            try
            {
                Purge();
                var dataToWrite = $"{location.Timestamp} = {location.Latitude},{location.Longitude}\n";
                File.AppendAllText(LogFileName, dataToWrite);
            }
            catch
            {
            }
        }
        public static string GetLog()
        {
            if (!File.Exists(LogFileName))
                return "";
            return File.ReadAllText(LogFileName);
        }

        public static void Purge()
        {
            if (File.Exists(LogFileName))
            {
                // The limit is in decimal megabytes: 5 * 1000000 = 5,000,000 bytes, and a file at
                // or above that size is deleted.
                if (new FileInfo(LogFileName).Length >= MaxLogSizeMB * 1000000)
                {
                    DeleteLocationlog();
                }
            }
        }
        public static void DeleteLocationlog()
        {
            if (File.Exists(LogFileName))
                File.Delete(LogFileName);
        }
    }
}
