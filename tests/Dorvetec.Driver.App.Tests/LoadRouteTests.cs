/*
 * Drives the app through the AppRun harness to check the route page and the load-scanning views:
 * the totals, refreshing, polling, refused loads, and the guided and all-deliveries scan flows
 * with camera or keyboard-wedge input. Each test builds its own AppRun in a using declaration,
 * logs in against the in-memory server data, and acts through taps, scans, picks and typing. It
 * then checks both the screen text and what the server holds. TimerSpy records every StartTimer
 * call made on the platform services and forwards all calls, so a test can run a timer's callback
 * on demand instead of waiting. The helpers keep one order: log in, set preferences, tap load,
 * then wait on the server with Saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Acr.UserDialogs;
using Dorvetec.Driver.App.Components;
using Dorvetec.Driver.App.Services;
using Dorvetec.Driver.App.Services.Settings;
using Dorvetec.Driver.App.ViewModels.Route;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xunit;
using ZXing.Net.Mobile.Forms;
using static Dorvetec.Driver.App.Tests.AppRun;

namespace Dorvetec.Driver.App.Tests
{
    /// <summary>
    /// Passes the platform services on and keeps the timers the app starts.
    /// </summary>
    public class TimerSpy : DispatchProxy
    {
        /// <summary>
        /// The wrapped platform services; every call, recorded or not, is forwarded here so timers
        /// and everything else still work.
        /// </summary>
        private IPlatformServices _inner;
        /// <summary>
        /// List owned by the caller of Wrap and appended to on each StartTimer, so the caller sees
        /// timers as soon as the app starts them.
        /// </summary>
        private List<(TimeSpan, Func<bool>)> _timers;

        /// <summary>
        /// DispatchProxy.Create returns the interface type and takes no arguments, so the fields
        /// are set afterwards through a cast to the proxy class.
        /// </summary>
        public static IPlatformServices Wrap(IPlatformServices inner, List<(TimeSpan, Func<bool>)> timers)
        {
            var proxy = Create<IPlatformServices, TimerSpy>();
            ((TimerSpy)(object)proxy)._inner = inner;
            ((TimerSpy)(object)proxy)._timers = timers;
            return proxy;
        }

        /// <summary>
        /// Runs for each interface call: a StartTimer is recorded first, then the call goes on to
        /// the wrapped services and their result is returned, so the real timer still starts.
        /// </summary>
        protected override object Invoke(MethodInfo method, object[] args)
        {
            if (method.Name == nameof(IPlatformServices.StartTimer))
            {
                // args[0] is the interval and args[1] the callback, in StartTimer's parameter
                // order; the casts throw if the arguments ever differ.
                _timers.Add(((TimeSpan)args[0], (Func<bool>)args[1]));
            }
            return method.Invoke(_inner, args);
        }
    }

    public class LoadRouteTests
    {
        /// <summary>
        /// Screen texts matched as they are shown: Next, Previous and Undo are tapped, while Wedge
        /// names the entry that app.Type fills with a code the way a keyboard-wedge scanner would.
        /// </summary>
        private const string Next = "<[icon F056]>", Previous = "<[icon F04F]>", Undo = "<[icon F54C]>", Wedge = "[icon F072]";


        /// <summary>
        /// Waits until the server holds exactly these loaded codes for the stop.
        /// </summary>
        private static void Saved(AppRun app, string stopId, params string[] codes)
        {
            // Find returns null for an unknown id, so a wrong stopId throws here instead of timing
            // out in the wait.
            var stop = app.Server.Drivers[0].Route.Stops.Find(s => s.Id == stopId).PickupDelivery;
            // SequenceEqual makes both order and count matter, so an extra or duplicated code
            // fails; on timeout the message lists what the server actually holds.
            Assert.True(app.Phone.WaitFor(() => stop.ScanData.Loaded.SequenceEqual(codes), 20000), $"{stopId}: {string.Join(",", stop.ScanData.Loaded)}");
        }

        /// <summary>
        /// Scans with the camera once it analyzes again (it pauses while a scan is saved).
        /// </summary>
        private static void CameraScan(AppRun app, string code)
        {
            // The negated type pattern also passes every element that is not a scanner view, so
            // when no camera view is shown the wait ends at once.
            Assert.True(app.Phone.WaitFor(() => app.Phone.Elements.All(e => e.Element is not ZXingScannerView { IsAnalyzing: false }), 20000));
            app.Phone.Scan(code);
        }

        /// <summary>
        /// guided decides which scan view the load opens, and firstLine is the first text that view
        /// must show.
        /// </summary>
        private static void LoadRoute(AppRun app, bool scanningUnit, bool guided, string firstLine)
        {
            app.LogIn(scanningUnit: scanningUnit);
            // The preference is written after login and before the load tap, so the view chosen on
            // load sees it; guided runs leave it untouched.
            if (!guided)
            {
                Preferences.Set("guidedScanning", false);
            }
            app.Tap("<Load route>");
            app.See(firstLine);
            // Opening the scan view must also move the server's route status to loading.
            Assert.Equal("loading", app.Server.Drivers[0].Route.Status);
        }

        [Fact]
        public void RoutePageShowsTotalsRefreshesAndOpensTheDebugPage()
        {
            using var app = new AppRun();
            app.LogIn();
            app.See("Load route R101");
            app.See("Stops: 4");
            app.See("Parcels: 3");
            app.See("Last ETA: 13:00");
            app.See("Total weight: 11.");

            // Removing the third stop on the server and pulling to refresh must redraw the totals:
            // 4 stops and 3 parcels become 3 and 2.
            app.Server.Drivers[0].Route.Stops.RemoveAt(2);
            Assert.True(app.Phone.Refresh());
            app.See("Stops: 3");
            app.See("Parcels: 2");

            // The logo opens a menu; its Debug entry leads to the debug view.
            app.Tap("image logo.png");
            app.Pick("Debug");
            app.See("[DebugView]");
        }

        [Fact]
        public void WithoutARouteTheWaitingScreenRefreshesUntilOneIsAssigned()
        {
            using var app = new AppRun();
            app.LogIn("cleo@example.com", "cleo123");
            app.See("Waiting for a route");
            app.See("Pull down to refresh");

            // Giving the third driver the first driver's route lets the next refresh find a route
            // and leave the waiting screen.
            app.Server.Drivers[2].Route = app.Server.Drivers[0].Route;
            Assert.True(app.Phone.Refresh());
            app.See("Load route R101");
        }

        [Fact]
        public void RoutePagePollsEveryTwoMinutesWhileItIsShown()
        {
            using var app = new AppRun();
            // Spying starts before login so the timer the route page starts is captured.
            var timers = app.SpyOnTimers();
            app.LogIn();
            app.See("Load route R101");
            // Single fails if no two-minute timer or more than one was started.
            var tick = timers.Single(t => t.Interval == TimeSpan.FromMinutes(2)).Tick;
            var offMainThread = false;
            // Records whether any change to the stop list arrived off the main thread.
            Get<StopService>().Stops.CollectionChanged += (s, e) => offMainThread |= Device.IsInvokeRequired;

            app.Server.Drivers[0].Route.RouteNumber = "R102";
            // Running the tick by hand stands in for two minutes passing; it returns true, which
            // for StartTimer keeps the timer repeating.
            Assert.True(app.Phone.Run(tick));
            app.See("Load route R102");
            Assert.False(offMainThread);

            app.Tap("image logo.png");
            app.Pick("Debug");
            app.See("[DebugView]");
            // Once another page covers the route page, the same tick returns false, which ends the
            // StartTimer repetition.
            Assert.False(app.Phone.Run(tick));
        }

        [Fact]
        public void ARefusedLoadIsToldAndOpensNoScanView()
        {
            using var app = new AppRun();
            app.LogIn();
            app.See("Load route R101");
            // A route already started on the server makes the load fail, so the app must toast and
            // stay on the route page.
            app.Server.Drivers[0].Route.Status = "started";

            app.Tap("<Load route>");
            app.Toast("Could not load the route", 20000);
            app.See("Load route R101");
        }

        [Fact]
        public void LoadScanViewScansUndoesDeletesAndSavesEachStop()
        {
            using var app = new AppRun();
            LoadRoute(app, false, true, "JOHAN LUND");
            app.Phone.Scan("P-1003");
            app.See("1 / 1");

            // An unplanned code is asked about twice: once to keep it, and again when its row is
            // deleted; afterwards one delivery scan remains.
            app.Phone.Scan("X-9");
            app.Tap("<[icon F415]>");
            app.See("X-9 does not belong to this stop");
            app.Pick("Yes");
            app.Tap("row: X-9");
            app.Pick("Yes");
            app.See("Scanned for delivery:1");
            // Undo takes back the last accepted scan, P-1003, so the counter drops from 1 / 1 to 0
            // / 1.
            app.Tap(Undo);
            app.See("0 / 1");
            app.Phone.Scan("P-1003");
            // While s13 is off the server its save fails, Next stays on the stop with a toast, and
            // after putBack the next Next saves and moves on.
            var putBack = app.TakeOffServer("s13");
            app.Tap(Next);
            app.Toast("Could not save the stop. Try again.");
            app.See("JOHAN LUND");
            putBack();
            app.Tap(Next);
            app.See("MARIA HOLM");
            Saved(app, "s13", "P-1003");

            app.Tap(Previous);
            app.See("JOHAN LUND");
            // A code already saved for the stop is refused with a toast instead of being counted
            // twice.
            app.Phone.Scan("P-1003");
            app.Toast("This parcel is already scanned", 20000);
            app.Tap(Next);
            app.See("MARIA HOLM");
            app.Phone.Scan("P-1001");
            app.See("1 / 2");
            // Moving back and forth keeps P-1001 scanned on the second stop; Next on the last stop
            // ends at the back-to-loading button and saves it.
            app.Tap(Previous);
            app.See("JOHAN LUND");
            app.Tap(Next);
            app.See("MARIA HOLM");
            app.Tap(Next);
            app.See("<Back to loading>");
            Saved(app, "s12", "P-1001");
            Saved(app, "s13", "P-1003");
        }

        [Fact]
        public void AStopWithoutScanDataIsSavedWithItsParcel()
        {
            using var app = new AppRun();
            app.LogIn();
            app.See("Load route R101");
            // Clearing ScanData on the phone's copy of s13, on the UI thread, checks that a scan
            // still creates the data and is saved.
            app.Phone.Run(() => Get<StopService>().Stops.First(s => s.Id == "s13").PickupDelivery.ScanData = null);
            app.Tap("<Load route>");
            app.See("JOHAN LUND");
            app.Phone.Scan("P-9");
            app.Tap("<[icon F415]>");
            app.Pick("Yes");
            app.See("Scanned for delivery:1");
            app.Tap(Next);
            app.See("MARIA HOLM");
            Saved(app, "s13", "P-9");
        }

        [Fact]
        public void ScanWithKeyboardWedgeViewTakesWedgeAndBuiltInScansAgainAfterBackToLoading()
        {
            using var app = new AppRun();
            LoadRoute(app, true, true, "JOHAN LUND");
            // The wedge entry and the built-in scanner both feed the same guided view.
            app.Type(Wedge, "P-1003");
            app.See("1 / 1");
            app.Phone.Scan("X-9");
            // No to the unplanned X-9 leaves it out, so s13 is saved with P-1003 alone.
            app.Pick("No");
            app.Tap(Next);
            app.See("MARIA HOLM");
            app.Tap(Next);
            app.Pick("Yes");
            Saved(app, "s13", "P-1003");

            app.Tap("<Back to loading>");
            app.See("MARIA HOLM");
            // After returning to loading, a built-in scan must request focus on the
            // hidden-keyboard entry again so the wedge keeps receiving input.
            var focusRequests = 0;
            ((Entry)app.Phone.Elements.First(e => e.Element is HideSoftKeyboardEntry).Element).FocusChangeRequested += (s, e) => focusRequests++;
            app.Phone.Scan("P-1001");
            app.See("1 / 2");
            Assert.True(focusRequests > 0);
        }

        [Fact]
        public void LoadScanAllDeliveriesViewSavesFullDeliveriesAtOnceAndTheRestOnSave()
        {
            using var app = new AppRun();
            LoadRoute(app, false, false, "item: P-1001");
            // s13 plans only P-1003, so this one scan completes the stop and saves it at once.
            app.Phone.Scan("P-1003");
            Saved(app, "s13", "P-1003");
            // The camera pauses during that save; the counter runs across the route, here 2 of 3
            // planned.
            CameraScan(app, "P-1002");
            app.See("2 / 3");
            app.Phone.Scan("X-9");
            app.See("X-9");
            // Undo drops the count from 2 to 1, and s12 is later saved with P-1001 alone, so
            // P-1002 is what came off.
            app.Tap(Undo);
            app.See("1 / 3");
            app.Phone.Scan("P-1001");
            app.See("2 / 3");

            // The icon button saves the partly scanned stops and ends loading.
            app.Tap("<[icon F133]>");
            app.See("<Back to loading>");
            Saved(app, "s12", "P-1001");
            Saved(app, "s13", "P-1003");
        }

        [Fact]
        public void LoadScanAllDeliveriesWithKeyboardWedgeViewClosesWhenEveryParcelIsLoaded()
        {
            using var app = new AppRun();
            LoadRoute(app, true, false, "[LoadScanAllDeliveriesWithKeyboardWedgeView]");
            // A code planned on no stop of the route is refused with a toast.
            app.Type(Wedge, "X-9");
            app.Toast("This parcel is not planned on the route", 20000);
            // The same code from the wedge and then the camera counts once.
            app.Type(Wedge, "P-1002");
            app.Phone.Scan("P-1002");
            app.Toast("This parcel is already scanned", 20000);
            app.Phone.Scan("P-1003");
            Saved(app, "s13", "P-1003");
            // With s12 off the server, the scan that completes it fails to save; Undo and a new
            // scan of P-1001 retry after putBack.
            var putBack = app.TakeOffServer("s12");
            app.Phone.Scan("P-1001");
            app.Toast("Could not save the stop. Try again.");
            putBack();
            app.Tap(Undo);
            app.Phone.Scan("P-1001");

            // With every planned parcel loaded, the view closes by itself and the back button
            // shows as disabled.
            app.See("<Back to loading> (disabled)");
            // The loaded order follows scan order, P-1002 before P-1001.
            Saved(app, "s12", "P-1002", "P-1001");
            Saved(app, "s13", "P-1003");
        }

        [Fact]
        public async Task BackToLoadingIsOfferedWhileAPlannedParcelOrADeliveryIsMissing()
        {
            using var app = new AppRun();
            app.LogIn();
            app.See("Load route R101");
            var viewModel = Get<LoadRouteViewModel>();
            // Delivery stops' scan data from the phone's StopService, in stop order; the test
            // edits these lists in place and reads the flag straight away.
            var scans = Get<StopService>().Stops.Where(s => s.IsDelivery).Select(s => s.PickupDelivery.ScanData).ToList();
            Assert.True(viewModel.CanContinueScanning);

            // X-9 counts toward no plan, so with P-1002 still missing scanning is still offered.
            scans[0].Loaded.AddRange(new[] { "P-1001", "X-9" });
            scans[1].Loaded.Add("P-1003");
            Assert.True(viewModel.CanContinueScanning);
            // Once every planned code is loaded, scanning is no longer offered.
            scans[0].Loaded.Add("P-1002");
            Assert.False(viewModel.CanContinueScanning);

            scans.ForEach(s => s.Planned.Clear());
            Assert.False(viewModel.CanContinueScanning);
            // With no plans left, a delivery with nothing loaded offers scanning again.
            scans[1].Loaded.Clear();
            Assert.True(viewModel.CanContinueScanning);

            // Turning on SkipParcelScan for the first customer and reloading the settings removes
            // the need to scan, even with a stop still empty.
            app.Server.Configurations[0]["Delivery"]["SkipParcelScan"] = JsonNode.Parse("{\"Enabled\":true}");
            await Get<SettingsHelper>().LoadHaulierConfiguration();
            Assert.False(viewModel.CanContinueScanning);
        }
    }
}
