/*
 * Drives the app end to end against an in-test server, covering the route summary, the debug page
 * and location tracking. Tests set server-side route and stop state, refresh or tap, then read the
 * screen, preferences, crash reports or the server's list of received positions. The tracking
 * tests change LocationTracker.LastTrackedLocationTimeStamp directly, which moves the previous
 * push back in time without waiting. This lets each distance and time rule be checked at exact
 * second counts. Tracking is started, restarted and stopped through the UI, and the server list
 * shows whether positions were sent.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Dorvetec.Driver.App.Services;
using Dorvetec.Driver.App.Services.Tracking;
using Microsoft.AppCenter.Crashes;
using Xamarin.Essentials;
using Xunit;
using static Dorvetec.Driver.App.Tests.AppRun;

namespace Dorvetec.Driver.App.Tests
{
    /// <summary>Route completed, the debug page and background tracking.</summary>
    public class TrackingTests
    {

        /// <summary>The last push is timed secondsAgo back, then the position goes to the tracker; gives the server's count.</summary>
        private static int Track(AppRun app, double latitude, int secondsAgo, double longitude = 18)
        {
            // Backdating the last push places this call secondsAgo after it, with no real waiting.
            Get<LocationTracker>().LastTrackedLocationTimeStamp = DateTime.Now.AddSeconds(-secondsAgo);
            // Blocks until the async tracking call finishes, so the server count read next
            // includes any push it made.
            Task.Run(() => Get<LocationTracker>().TrackLocationAsync(new Location(latitude, longitude))).Wait();
            return app.Server.Tracking.Count;
        }

        private static void OpenDebugPage(AppRun app)
        {
            app.Tap("image logo.png");
            app.Pick("Debug");
        }

        [Fact]
        public void AFinishedRouteShowsTheSummaryAndCloseGoesBackToTheRoutePage()
        {
            using var app = new AppRun();
            app.LogIn("bo@example.com", "bo123");
            app.See("Load route R202");
            var route = app.Server.Drivers[1].Route;
            route.Status = "started";
            route.Stops.ForEach(s => (s.Status, s.CompletedAt) = ("delivered", s.TimeWindowStart));
            route.Stops[3].Status = "completed";
            // Finishes this stop an hour after its window ends; every other stop is delivered at
            // its window start.
            route.Stops[3].CompletedAt = route.Stops[3].TimeWindowEnd.AddHours(1);
            app.Phone.Refresh();

            app.See("[RouteCompletedView]");
            app.See("75 %");
            app.See("animation 292-5-stars.json");
            route.Status = "completed";
            app.Tap("<Close>");
            app.See("R202 [RouteView]");
        }

        [Fact]
        public void TheDebugPageShowsTheAppAndKeepsItsOptions()
        {
            using var app = new AppRun();
            app.LogIn();
            OpenDebugPage(app);

            app.See("Version:1.0.0 Build:1 Environment:Local");
            app.Tap("<Test crash>");
            app.Tap("<Upload logs>");
            app.See("<Upload logs> (disabled)");
            // The test crash and the log upload each add a crash report, in that order, so they
            // are the last two.
            var reports = Crashes.Errors.TakeLast(2).ToList();
            Assert.IsType<TestCrashException>(reports[0].Exception);
            Assert.Equal("Uploaded logs", reports[1].Exception.Message);
            var log = reports[1].Attachments.Single(a => a.FileName == "app.log.gz");
            // The log is attached gzip-compressed and is inflated here to find the debug page's
            // own entry.
            using var text = new StreamReader(new GZipStream(new MemoryStream(log.Data), CompressionMode.Decompress));
            Assert.Contains("DebugView Appeared", text.ReadToEnd());
            Assert.Equal("app.log.gz", reports[0].Attachments.Single().FileName);

            // On a device with no built-in scanner, choosing BuiltIn shows a toast and stores
            // Camera instead.
            app.Type("picker", "BuiltIn");
            app.Toast("This device has no built-in scanner. The camera is used instead.", 5000);
            Assert.Equal("Camera", Preferences.Get("scanMode", ""));
            app.Type("picker", "ExternalUnit");
            Assert.Equal("ExternalUnit", Preferences.Get("scanMode", ""));
            app.Tap("switch on");
            // The default passed here is true, so false can only come from a value the switch
            // stored.
            Assert.False(Preferences.Get("guidedScanning", true));

            // Restarted tracking with no started route sends the position once, then stops.
            app.Phone.Gps(59.30, 18.00);
            app.Tap("<Restart location tracking>");
            Assert.True(app.Phone.WaitFor(() => app.Server.Tracking.Count == 1, 10000));
            // Clearing the last-push time removes any time limit, so a missing second push means
            // tracking stopped, not that it was throttled.
            Get<LocationTracker>().LastTrackedLocationTimeStamp = DateTime.MinValue;
            app.Phone.Gps(59.31, 18.00);
            Thread.Sleep(6000);
            Assert.Single(app.Server.Tracking);
        }

        [Fact]
        public void PositionsArePushedWhileTheRouteIsStartedShownOnTheDebugPageAndStopOnLogout()
        {
            using var app = new AppRun();
            app.LogIn();
            app.See("Load route R101");
            app.Server.Drivers[0].Route.Status = "started";
            app.Start();
            app.Phone.Gps(59.30, 18.00);
            app.Pick("No");

            Assert.True(app.Phone.WaitFor(() => app.Server.Tracking.Count == 1, 10000));
            Assert.Equal(59.30, app.Server.Tracking[0].Latitude);
            OpenDebugPage(app);
            app.See("Coordinates:59.3 - 18");
            app.See("= 59.3,18 ]");
            // Reset so the next fix is pushed at once and the page lists a second entry.
            Get<LocationTracker>().LastTrackedLocationTimeStamp = DateTime.MinValue;
            app.Phone.Gps(59.31, 18.00);
            app.See("Coordinates:59.31 - 18");
            app.See("( 2 )");
            app.See("= 59.31,18 ]");
            app.Tap("<Clear log>");
            // Clear log empties the list shown on the page.
            app.See("[: ]");

            app.Phone.Back();
            app.Tap("image logo.png");
            app.Pick("Log out");
            app.Pick("Yes");
            app.See("[LoginView]");
            var lastPing = Get<LocationTracker>().LastPing;
            // If tracking were still running after logout, LastPing would change during this wait.
            Thread.Sleep(6000);
            Assert.Equal(lastPing, Get<LocationTracker>().LastPing);
        }

        [Fact]
        public void TheTrackerSendsByItsDistanceAndTimeRulesAndKeepsTheLocalLogSmall()
        {
            using var app = new AppRun();
            // Written before login; the file is one line of x with no " = " pair, so none of it
            // can match the final pattern.
            File.WriteAllText(Path.Combine(app.AppData, "TrackedLocations.txt"), new string('x', 4_999_999));
            app.LogIn();
            app.See("Load route R101");

            Assert.Equal(1, Track(app, 59.30, 0));
            // Away from a stop: not within 10 s, even 1 km on.
            Assert.Equal(1, Track(app, 59.31, 10));
            // Each limit is tested on both sides: at exactly the limit the push is held, and one
            // second more sends it.
            Assert.Equal(2, Track(app, 59.31, 11));
            // Going from 59.30 to 59.31 is 0.01° of latitude, about 1111 m.
            Assert.Equal(1111, app.Server.Tracking[1].MetersMoved);
            Assert.Equal(11, app.Server.Tracking[1].SecondsSinceLastUpdate);
            // Parked: 5 m or less is sent again only after 120 s.
            Assert.Equal(2, Track(app, 59.31004, 120));
            Assert.Equal(3, Track(app, 59.31004, 121));
            // Within 500 m of the current stop: every 5 s.
            Get<StopService>().CurrentStop = Get<StopService>().Stops[1];
            Assert.Equal(3, Track(app, 59.3370, 5, 18.079));
            // Here 5 s holds the push and 6 s sends it.
            Assert.Equal(4, Track(app, 59.3370, 6, 18.079));

            // The 5 MB log was cleared before the second write.
            Assert.Matches(@"^(.+ = [\d.]+,[\d.]+\n){3}$", LocalTrackingPersistanceService.GetLog());
        }
    }
}
