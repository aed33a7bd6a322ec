// Stand-in for the Xamarin.Essentials package: device APIs answered by files, the host's UI loop and DeviceHost.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace Xamarin.Essentials
{
    /// <summary>The host's side: the device position and the device actions asked for.</summary>
    public static class DeviceHost
    {
        static Location position;

        public static Location Position
        {
            get => position;
            set
            {
                position = value;
                Changed?.Invoke();
            }
        }

        public static List<string> Log { get; } = new List<string>();

        public static event Action Changed;

        /// <summary>
        /// Map, Launcher, Clipboard, PhoneDialer and Vibration all end here: they log a line for
        /// the host instead of acting on the device.
        /// </summary>
        internal static Task Record(string line)
        {
            lock (Log)
            {
                Log.Add(line);
            }
            Changed?.Invoke();
            return Task.CompletedTask;
        }
    }

    public static class FileSystem
    {
        public static string AppDataDirectory
        {
            get
            {
                // Unlike the package, which gives the app's own private folder, this takes the
                // folder from APP_DATA_DIRECTORY or a fixed folder under local application data,
                // and creates it on every read.
                var dir = Environment.GetEnvironmentVariable("APP_DATA_DIRECTORY");
                if (string.IsNullOrEmpty(dir))
                {
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dorvetec.Driver.App");
                }
                Directory.CreateDirectory(dir);
                return dir;
            }
        }
    }

    public static class MainThread
    {
        public static bool IsMainThread => !Device.IsInvokeRequired;

        public static void BeginInvokeOnMainThread(Action action)
        {
            if (IsMainThread)
            {
                action();
            }
            else
            {
                Device.BeginInvokeOnMainThread(action);
            }
        }

        public static Task InvokeOnMainThreadAsync(Func<Task> funcTask) =>
            InvokeOnMainThreadAsync(async () =>
            {
                await funcTask();
                return true;
            });

        public static Task<T> InvokeOnMainThreadAsync<T>(Func<Task<T>> funcTask)
        {
            if (IsMainThread)
            {
                return funcTask();
            }
            var tcs = new TaskCompletionSource<T>();
            Device.BeginInvokeOnMainThread(async () =>
            {
                try
                {
                    tcs.SetResult(await funcTask());
                }
                catch (Exception ex)
                {
                    tcs.SetException(ex);
                }
            });
            return tcs.Task;
        }
    }

    /// <summary>String values kept in one JSON file in the app data folder.</summary>
    internal class Store
    {
        readonly string name;

        public Store(string name) => this.name = name;

        string FilePath => Path.Combine(FileSystem.AppDataDirectory, name);

        public Dictionary<string, string> Load() =>
            File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) : new Dictionary<string, string>();

        public string Get(string key)
        {
            lock (this)
            {
                return Load().TryGetValue(key, out var value) ? value : null;
            }
        }

        public bool Set(string key, string value)
        {
            lock (this)
            {
                var values = Load();
                var found = values.Remove(key);
                if (value != null)
                {
                    values[key] = value;
                }
                File.WriteAllText(FilePath, JsonSerializer.Serialize(values));
                return found;
            }
        }
    }

    public static class Preferences
    {
        static readonly Store store = new Store("preferences.json");

        public static bool ContainsKey(string key) => store.Get(key) != null;

        public static void Remove(string key) => store.Set(key, null);

        public static string Get(string key, string defaultValue) => store.Get(key) ?? defaultValue;

        public static bool Get(string key, bool defaultValue) => store.Get(key) is string s ? bool.Parse(s) : defaultValue;

        public static void Set(string key, string value) => store.Set(key, value);

        public static void Set(string key, bool value) => store.Set(key, value.ToString(CultureInfo.InvariantCulture));
    }

    public static class SecureStorage
    {
        /// <summary>
        /// Values sit as plain text in a JSON file, where the package keeps them encrypted by the
        /// platform.
        /// </summary>
        static readonly Store store = new Store("securestorage.json");

        public static Task<string> GetAsync(string key) => Task.FromResult(store.Get(key));

        public static Task SetAsync(string key, string value)
        {
            store.Set(key, value ?? throw new ArgumentNullException(nameof(value)));
            return Task.CompletedTask;
        }

        public static bool Remove(string key) => store.Set(key, null);
    }

    public class DevicePlatform
    {
        public static readonly DevicePlatform Android = new DevicePlatform();
    }

    public static class DeviceInfo
    {
        /// <summary>
        /// Always Android, and maker and model come from environment variables with fixed
        /// fallbacks, not from the device.
        /// </summary>
        public static DevicePlatform Platform => DevicePlatform.Android;

        public static string Manufacturer => Environment.GetEnvironmentVariable("DEVICE_MANUFACTURER") ?? "Host";

        public static string Model => Environment.GetEnvironmentVariable("DEVICE_MODEL") ?? "Stand-in";
    }

    public static class AppInfo
    {
        /// <summary>
        /// Fixed strings, not the installed app's version and build.
        /// </summary>
        public static string VersionString => "1.0.0";

        public static string BuildString => "1";
    }

    public enum PermissionStatus
    {
        Unknown,
        Denied,
        Granted
    }

    public static class Permissions
    {
        public abstract class BasePermission
        {
        }

        public class Camera : BasePermission
        {
        }

        public class LocationWhenInUse : BasePermission
        {
        }

        /// <summary>
        /// Both answer Granted at once, with no check and no prompt, unlike the package.
        /// </summary>
        public static Task<PermissionStatus> CheckStatusAsync<T>() where T : BasePermission, new() => Task.FromResult(PermissionStatus.Granted);

        public static Task<PermissionStatus> RequestAsync<T>() where T : BasePermission, new() => Task.FromResult(PermissionStatus.Granted);
    }

    public enum DistanceUnits
    {
        Kilometers
    }

    public class Location
    {
        public Location()
        {
        }

        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
            Timestamp = DateTimeOffset.UtcNow;
        }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        public double? Accuracy { get; set; }

        public double? Speed { get; set; }

        public double? Course { get; set; }

        public DateTimeOffset Timestamp { get; set; }

        public double CalculateDistance(Location location, DistanceUnits units) => CalculateDistance(this, location, units);

        /// <summary>Great-circle (haversine) distance in kilometres.</summary>
        public static double CalculateDistance(Location start, Location end, DistanceUnits units)
        {
            double Rad(double degrees) => degrees * Math.PI / 180;
            var dLat = Rad(end.Latitude - start.Latitude);
            var dLon = Rad(end.Longitude - start.Longitude);
            var a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(Rad(start.Latitude)) * Math.Cos(Rad(end.Latitude)) * Math.Pow(Math.Sin(dLon / 2), 2);
            return 6371 * 2 * Math.Asin(Math.Min(1, Math.Sqrt(a)));
        }
    }

    public enum GeolocationAccuracy
    {
        Default,
        High,
        Best
    }

    public class GeolocationRequest
    {
        public GeolocationRequest(GeolocationAccuracy accuracy, TimeSpan timeout)
        {
            DesiredAccuracy = accuracy;
            Timeout = timeout;
        }

        public GeolocationAccuracy DesiredAccuracy { get; set; }

        public TimeSpan Timeout { get; set; }
    }

    public static class Geolocation
    {
        public static Task<Location> GetLastKnownLocationAsync()
        {
            var p = DeviceHost.Position;
            // A new copy stamped with the current time, with Accuracy 5 when the host gave none,
            // rather than a fix cached by the device.
            return Task.FromResult(p == null ? null : new Location(p.Latitude, p.Longitude)
            {
                Accuracy = p.Accuracy ?? 5,
                Speed = p.Speed,
                Course = p.Course
            });
        }

        /// <summary>
        /// Ignores the accuracy and timeout and answers at once with the host's position, or null
        /// when none is set, where the package waits for a fresh fix.
        /// </summary>
        public static Task<Location> GetLocationAsync(GeolocationRequest request) => GetLastKnownLocationAsync();
    }

    public enum NavigationMode
    {
        None,
        Driving
    }

    public class MapLaunchOptions
    {
        public NavigationMode NavigationMode { get; set; }
    }

    public static class Map
    {
        public static Task OpenAsync(Location location, MapLaunchOptions options) =>
            DeviceHost.Record(FormattableString.Invariant($"map {location.Latitude},{location.Longitude}"));
    }

    public static class Launcher
    {
        /// <summary>Only web links have an app to open them here.</summary>
        public static Task<bool> CanOpenAsync(string uri) =>
            Task.FromResult(uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase));

        public static Task OpenAsync(string uri) => DeviceHost.Record("open " + uri);
    }

    public static class Clipboard
    {
        public static Task SetTextAsync(string text) => DeviceHost.Record("clipboard " + text);
    }

    public static class PhoneDialer
    {
        public static void Open(string number) => DeviceHost.Record("dial " + number);
    }

    public static class Vibration
    {
        public static void Vibrate() => DeviceHost.Record("vibrate");

        /// <summary>
        /// The duration is ignored.
        /// </summary>
        public static void Vibrate(double duration) => Vibrate();
    }
}
