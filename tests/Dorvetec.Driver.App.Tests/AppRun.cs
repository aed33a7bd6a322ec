using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Acr.UserDialogs;
using Dorvetec.Driver.Backend;
using Dorvetec.Driver.Launcher;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dorvetec.Driver.App.Tests
{
    /// <summary>
    /// The app as the launcher runs it: the back-end stand-in at the app's BaseAddress setting and MainActivity on
    /// the host stand-in, with an app data folder of its own.
    /// </summary>
    public sealed class AppRun : IDisposable
    {
        private readonly WebApplication _backend;

        public string AppData { get; } = Directory.CreateTempSubdirectory().FullName;

        public Phone Phone { get; private set; }

        public BackendState Server => _backend.Services.GetRequiredService<BackendState>();

        public AppRun()
        {
            using var settings = new StreamReader(typeof(App).Assembly.GetManifestResourceStream("Dorvetec.Driver.App.appsettings.json"));
            _backend = BackendApp.Create(new[] { "--urls", (string)JObject.Parse(settings.ReadToEnd())["BaseAddress"] });
            _backend.StartAsync().Wait();
            Start();
        }

        /// <summary>
        /// Starts the app as a new process would: its static pages and events back at their start values.
        /// </summary>
        public void Start()
        {
            Phone?.Dispose();
            var statics = typeof(App).Assembly.GetTypes()
                .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(f => !f.IsLiteral && !f.IsInitOnly && (f.Name == "_instance" || typeof(Delegate).IsAssignableFrom(f.FieldType)));
            foreach (var field in statics)
            {
                field.SetValue(null, null);
            }
            DeviceHost.Position = null;
            Phone = new Phone();
            Phone.Start(AppData);
        }

        /// <summary>
        /// Waits until the text is on the screen.
        /// </summary>
        public void See(string text, int ms = 20000)
        {
            Assert.True(Phone.WaitFor(text, ms), $"'{text}' is not on the screen:\n{Phone.Screen}");
        }

        public void Tap(string text)
        {
            See(text);
            Assert.True(Phone.Tap(text), $"Nothing reacts to '{text}':\n{Phone.Screen}");
        }

        public void Type(string element, string text)
        {
            See(element);
            Assert.True(Phone.Type(Phone.Elements.First(e => e.Text.Contains(element)).Number, text));
        }

        /// <summary>
        /// The timers the app starts from now on, with their intervals.
        /// </summary>
        public List<(TimeSpan Interval, Func<bool> Tick)> SpyOnTimers()
        {
            var timers = new List<(TimeSpan Interval, Func<bool> Tick)>();
            Phone.Run(() => Device.PlatformServices = TimerSpy.Wrap(Device.PlatformServices, timers));
            return timers;
        }

        /// <summary>
        /// Takes the stop off the server, which then refuses saves to it, until the returned action puts it back.
        /// </summary>
        public Action TakeOffServer(string stopId)
        {
            var stops = Server.Drivers.Where(d => d.Route != null).Select(d => d.Route.Stops).First(s => s.Exists(x => x.Id == stopId));
            var index = stops.FindIndex(s => s.Id == stopId);
            var stop = stops[index];
            stops.RemoveAt(index);
            return () => stops.Insert(index, stop);
        }

        /// <summary>
        /// A service of the running app.
        /// </summary>
        public static T Get<T>() => (T)Startup.ServiceProvider.GetService(typeof(T));

        /// <summary>
        /// Waits until the toast has been shown.
        /// </summary>
        public void Toast(string text, int ms = 10000)
        {
            Assert.True(Phone.WaitFor(() => UserDialogs.Toasts.Contains(text), ms), $"No toast '{text}':\n{Phone.Screen}");
        }

        /// <summary>
        /// Waits for a dialog offering the choice, then answers it (with text for a prompt).
        /// </summary>
        public void Pick(string choice, string text = null)
        {
            Assert.True(Phone.WaitFor(() => UserDialogs.Pending?.Choices.Contains(choice) == true, 20000), $"No dialog offers '{choice}':\n{Phone.Screen}");
            Assert.True(Phone.Pick(Array.IndexOf(UserDialogs.Pending.Choices, choice) + 1, text));
        }

        /// <summary>
        /// From the login page of a first start to the route page (or the page a started route opens).
        /// </summary>
        public void LogIn(string userName = "anna@example.com", string password = "anna123", bool scanningUnit = false, string page = "[RouteView]")
        {
            Pick(scanningUnit ? "Yes" : "No");
            Type("Email", userName);
            Type("Password", password);
            Tap("<Log in>");
            See(page);
        }

        public void Dispose()
        {
            Phone.Dispose();
            _backend.StopAsync().Wait();
            Directory.Delete(AppData, true);
        }
    }
}
