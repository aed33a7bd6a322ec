using System;
using System.Linq;
using Acr.UserDialogs;
using Xunit;
using ServerRoute = Dorvetec.Driver.Backend.Route;

namespace Dorvetec.Driver.App.Tests
{
    public class DrivingTests
    {
        /// <summary>
        /// Sets the server's route of the driver to status, and its first stops to the given statuses.
        /// </summary>
        private static ServerRoute Route(AppRun app, string user, string status, params string[] stops)
        {
            // An unknown user gives null from Find and a NullReferenceException on .Route; passing
            // more statuses than the route has stops throws in Stops[i], and stops past those
            // given keep their seeded statuses.
            var route = app.Server.Drivers.Find(d => d.UserName == user).Route;
            route.Status = status;
            for (var i = 0; i < stops.Length; i++)
            {
                route.Stops[i].Status = stops[i];
            }
            // The tests rely on this being the server's own object, so later edits to it change
            // what the server answers.
            return route;
        }

        /// <summary>
        /// The default page is the driving list, which a started route opens after login; a route
        /// still loading lands on [RouteView], so those tests pass it.
        /// </summary>
        private static void Bo(AppRun app, string page = "[DrivingList]") => app.LogIn("bo@example.com", "bo123", page: page);

        private static void Choose(AppRun app, string row)
        {
            // Tapping a row asks whether to start that stop; the Pick answers Yes.
            app.Tap(row);
            app.Pick("Yes");
        }

        /// <summary>
        /// Taps the expand/collapse button in the header of the group.
        /// </summary>
        private static void Toggle(AppRun app, string group)
        {
            app.See("group: " + group);
            // The button is taken to be the element numbered right after the group header, so this
            // depends on screen order.
            app.Phone.Tap(app.Phone.Elements.First(e => e.Text.StartsWith("group: " + group)).Number + 1);
        }

        [Fact]
        public void StartDrivingWithEveryParcelLoadedOpensTheNextStop()
        {
            using var app = new AppRun();
            var route = Route(app, "anna@example.com", "loading");
            // Marks every planned parcel of each pickup as loaded, so the start check finds
            // nothing missing; stops with no PickupDelivery skip the whole call through ?. and
            // their Planned list is never read.
            route.Stops.ForEach(s => s.PickupDelivery?.ScanData.Loaded.AddRange(s.PickupDelivery.ScanData.Planned));
            app.LogIn();
            // Starting needs a position, so a GPS fix is set before tapping.
            app.Phone.Gps(59.33, 18.06);

            app.Tap("<Start driving>");

            app.See("[StopView]");
            app.See("Lars Ek");
            Assert.Equal("started", route.Status);
            Assert.Equal("inprogress", route.Stops[0].Status);
            // Tracking reaches the server after the start, so this waits up to 10 s for at least
            // one entry.
            Assert.True(app.Phone.WaitFor(() => app.Server.Tracking.Count > 0, 10000));
        }

        [Fact]
        public void StartDrivingStopsForMissingParcelsNoPositionAndAnEarlyDate()
        {
            using var app = new AppRun();
            var route = Route(app, "bo@example.com", "loading");
            Bo(app, "[RouteView]");

            app.Tap("<Start driving>");
            app.See("P-2001,P-2002,P-2003 not scanned");
            // Answering No to the missing parcels goes to load scanning instead of starting.
            app.Pick("No");
            app.See("[LoadScanView]");

            // A date of tomorrow, set before going back, makes the later-date question appear on
            // the next tries.
            route.RouteDate = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd");
            app.Phone.Back();
            app.Tap("<Start driving>");
            // Two Yes answers pass the dialogs shown before the position check.
            app.Pick("Yes");
            app.Pick("Yes");
            app.See("Your position is needed to start the route");
            app.Pick("OK");
            // With no position the start is refused and the server status stays loading.
            Assert.Equal("loading", route.Status);

            app.Phone.Gps(55.6, 13.0);
            app.Tap("<Start driving>");
            app.Pick("Yes");
            app.Pick("Yes");
            app.See("This route is planned for a later date");
            // Declining the later date also leaves the route loading.
            app.Pick("No");
            Assert.Equal("loading", route.Status);

            app.Tap("<Start driving>");
            app.Pick("Yes");
            app.Pick("Yes");
            // The third Yes accepts the later date, so the route starts and the driving list
            // opens.
            app.Pick("Yes");
            app.See("[DrivingList]");
            Assert.Equal("started", route.Status);
        }

        [Fact]
        public void DrivingListGroupsTheStopsAndTappingOneStartsIt()
        {
            using var app = new AppRun();
            var route = Route(app, "bo@example.com", "started", "loaded", "delivered");
            Bo(app);

            // Stop 1 loaded and stop 2 delivered both count as completed, so the four stops split
            // into Remaining (2) and Completed (2).
            app.See("group: Remaining (2)");
            app.See("row: #3 | Olof Berg | 11:00 - 13:00 | pending");
            app.See("group: Completed (2)");
            app.See("row: #2 | Karin Sjö | 09:30 - 11:30 | delivered");

            Toggle(app, "Completed");
            // Collapsing swaps the header button's icon and hides only that group's rows; the
            // header and the other group stay.
            app.See("<[icon F360]>");
            Assert.DoesNotContain("Karin", app.Phone.Screen);
            app.See("group: Completed (2)");
            app.See("Olof Berg");
            Toggle(app, "Completed");
            app.See("Karin Sjö");

            app.Tap("Olof Berg");
            app.See("Do you want to start the stop for Olof Berg?");
            app.Pick("Yes");
            app.See("[StopView]");
            app.See("Regementsgatan 10");
            // The tapped row is #3, which is Stops[2] on the server.
            Assert.Equal("inprogress", route.Stops[2].Status);
        }

        [Fact]
        public void TheTwoMinutePollShowsTheRouteOnceItIsFetched()
        {
            using var app = new AppRun();
            var route = Route(app, "bo@example.com", "started");
            // Spying must start before login so the poll timer the driving list starts is
            // recorded.
            var timers = app.SpyOnTimers();
            Bo(app);
            app.See("R202");

            route.RouteNumber = "R203";
            // Runs the last two-minute tick by hand instead of waiting; it must return true, which
            // in Xamarin.Forms timers means it keeps repeating.
            Assert.True(app.Phone.Run(timers.Last(t => t.Interval == TimeSpan.FromMinutes(2)).Tick));
            app.See("R203");
        }

        [Fact]
        public void ChoosingAStopKeepsToTheRulesAndRefreshes()
        {
            using var app = new AppRun();
            var route = Route(app, "bo@example.com", "started", "pending", "delivered");
            Bo(app);

            // Stop 2 is delivered, so tapping it only shows a toast and offers no start.
            app.Tap("Karin Sjö");
            app.Toast("This stop is already completed");
            // #4 is the drop-off and stop 1 is still a pending pickup, so it is refused and no
            // dialog is left open.
            app.Tap("#4 |");
            app.Toast("Finish all pickups before the drop-off");
            Assert.Null(UserDialogs.Pending);

            // The stop behind the tapped row is gone from the server, so its start fails; the list
            // then reloads three stops, of which two remain.
            route.Stops.RemoveAt(2);
            Choose(app, "Olof Berg");
            app.Toast("This stop cannot be started now");
            app.See("group: Remaining (2)");

            // With stop 1 loaded and a manual refresh, the two completed stops are counted and
            // nothing blocks the drop-off.
            route.Stops[0].Status = "loaded";
            Assert.True(app.Phone.Refresh());
            app.See("group: Completed (2)");
            Choose(app, "#4 |");
            app.See("[StopView]");
            app.See("Eva Nord");
            // The drop-off is now the last of three stops, hence Stops[^1].
            Assert.Equal("inprogress", route.Stops[^1].Status);
        }

        [Fact]
        public void WithEveryStopDoneTheDrivingListOpensTheRouteCompletedPage()
        {
            using var app = new AppRun();
            var route = Route(app, "bo@example.com", "started", "delivered", "delivered", "notdelivered");
            Bo(app);
            // The fourth stop is still open, so the completed page must not appear within 4 s.
            Assert.False(app.Phone.WaitFor("[RouteCompletedView]", 4000));

            route.Stops[3].Status = "completed";
            // Going back reloads the list, which now finds every stop done, the notdelivered one
            // included.
            app.Phone.Back();
            app.See("[RouteCompletedView]");
        }

        [Fact]
        public void InGuidedDrivingTheListOnlyShowsTheStopsAndCloses()
        {
            using var app = new AppRun();
            var route = Route(app, "anna@example.com", "started", "inprogress");
            // With the first stop in progress, login opens the stop page directly.
            app.LogIn(page: "[StopView]");

            app.Tap("toolbar: Stops");
            app.See("[DrivingList]");
            app.Tap("Maria Holm");
            // In this mode tapping a stop offers no start dialog.
            Assert.Null(UserDialogs.Pending);
            // This icon closes the list and returns to the stop in progress; the tapped stop stays
            // pending on the server.
            app.Tap("[icon F156]");

            app.See("[StopView]");
            app.See("Lars Ek");
            Assert.Equal("pending", route.Stops[1].Status);
        }
    }
}
