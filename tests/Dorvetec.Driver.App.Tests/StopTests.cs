/*
 * Follows a driver through single stops on the stop page: arriving, scanning parcels, tracked
 * items, photos, signatures, choosing a status, and the checks and dialogs that run before the
 * update reaches the server. AtStop prepares the server data and the GPS position, then logs in
 * and returns the running app, which each test disposes through its using declaration. Save waits
 * for the customer's status options to reach the phone, picks the status by its text and answers
 * the following dialogs in order, so each answers list matches the questions that status raises.
 * Results are read back from the server: the Updates it received and the stop's scan data and
 * proofs.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Acr.UserDialogs;
using Dorvetec.Driver.App.Components;
using Dorvetec.Driver.App.Services;
using Dorvetec.Driver.App.Services.Settings;
using Dorvetec.Driver.App.ViewModels.Delivery;
using Dorvetec.Driver.Backend;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;
using static Dorvetec.Driver.App.Tests.AppRun;

namespace Dorvetec.Driver.App.Tests
{
    /// <summary>The stop page: from arrival to the saved stop.</summary>
    public class StopTests
    {
        /// <summary>
        /// Logs in (user "anna" or "bo") with the route started, its deliveries loaded, every time window open, stop
        /// stopId in progress and the phone at lat, lon; prepare changes the server's data first.
        /// </summary>
        private static AppRun AtStop(string stopId, double lat, double lon, string user = "anna", bool scanningUnit = false, Action<BackendState> prepare = null)
        {
            var app = new AppRun();
            // user is matched as a prefix of the driver's user name.
            var route = app.Server.Drivers.Find(d => d.UserName.StartsWith(user)).Route;
            route.Status = "started";
            foreach (var stop in route.Stops)
            {
                stop.TimeWindowStart = DateTimeOffset.Now.AddHours(-1);
                stop.Status = stop.Id == stopId ? "inprogress" : stop.Status;
                if (stop.PickupDelivery?.ServiceType == "delivery")
                {
                    // Loaded gets a copy of Planned, so the deliveries start out fully loaded and
                    // later edits to one list leave the other alone.
                    stop.PickupDelivery.ScanData.Loaded = new(stop.PickupDelivery.ScanData.Planned);
                }
            }
            // prepare runs after these defaults, so it can override them, as the test that moves a
            // time window ahead does.
            prepare?.Invoke(app.Server);
            app.Phone.Gps(lat, lon);
            try
            {
                app.Pick(scanningUnit ? "Yes" : "No");
                app.Type("Email", user + "@example.com");
                app.Type("Password", user + "123");
                app.Tap("<Log in>");
            }
            catch
            {
                // The caller never receives the app when login throws, so it is disposed here.
                app.Dispose();
                throw;
            }
            return app;
        }

        /// <summary>
        /// Searches every driver that has a route; Single throws if the id is missing or appears
        /// twice.
        /// </summary>
        private static Stop StopOf(BackendState server, string id) => server.Drivers.Where(d => d.Route != null).SelectMany(d => d.Route.Stops).Single(s => s.Id == id);

        private static void Sign(AppRun app, string name, int points)
        {
            // The signature pad takes the number of points as typed text; 50 is the least
            // accepted.
            app.Type("signature pad", points.ToString());
            app.Type("Name in block letters", name);
            app.Tap("<Save>");
        }

        /// <summary>Chooses the status and answers the dialogs that follow, in turn.</summary>
        private static void Save(AppRun app, string status, params string[] answers)
        {
            // The stop page loads the customer's status options in the background.
            var stops = Get<StopService>();
            // The wait's result is not asserted; if the options never arrive, the Pick below fails
            // instead.
            app.Phone.WaitFor(() => stops.CurrentStop != null && Get<SettingsHelper>().StatusOptions(stops.CurrentStop).Exists(o => o.Texts.Exists(t => t.DisplayText == status)), 10000);
            app.Tap("<Select status>");
            app.Pick(status);
            foreach (var answer in answers)
            {
                app.Pick(answer);
            }
        }

        [Fact]
        public void ADeliveryIsCompletedWithScansTrackedItemsPhotoAndSignature()
        {
            using var app = AtStop("s12", 59.3365, 18.0790);
            app.Tap("<Add photo>");
            app.See("image http://");
            app.Tap("<Scan>");
            app.See("camera scanner");
            app.Phone.Scan("P-1001");
            app.Phone.Scan("P-1002");
            app.See("[icon F5E0] | P-1002");
            app.Tap("<Scan>");
            // P-1001 and P-1002 are the stop's two planned parcels, as the 2 / 2 count shows.
            app.See("2 / 2");
            app.Tap("<[icon F133]>");
            app.Tap("<Tracked items>");
            // The count field takes 2 but refuses x, keeping 2.
            app.Type("[: 0]", "2");
            app.Type("[: 0]", "x");
            Assert.DoesNotContain("[: x]", app.Phone.Screen);
            app.See("[: 2]");
            // Marks the field as focused on the UI thread before closing, so the count must be
            // kept while the field still has focus.
            app.Phone.Run(() => app.Phone.Elements.First(e => e.Text == "[: 2]").Element.SetValue(VisualElement.IsFocusedPropertyKey, true));
            app.Tap("<[icon F133]>");
            app.Tap("<Sign>");
            Sign(app, "Maria Holm", 60);
            Save(app, "Delivered", "Yes");
            app.See("animation 433-checked-done.json");
            app.See("Lars Ek");

            var update = app.Server.Updates.Single();
            var proof = StopOf(app.Server, "s12").PickupDelivery.ProofOfDelivery;
            // The update carries the GPS position set in AtStop.
            Assert.Equal(("s12", "delivered", 59.3365, 18.0790), (update.StopId, update.Status, update.Latitude, update.Longitude));
            Assert.Equal(("Pallet", 2, 0), (update.TrackedItems[0].Type, update.TrackedItems[0].IncomingCount, update.TrackedItems[0].OutgoingCount));
            Assert.Equal(new[] { "P-1001", "P-1002" }, StopOf(app.Server, "s12").PickupDelivery.ScanData.Scanned);
            // The name was typed in mixed case and is stored upper-cased; one photo was added.
            Assert.Equal(("MARIA HOLM", 1), (proof.Signature.FullName, proof.PhotoUrls.Count));
        }

        [Fact]
        public void ARemarkWithARequiredCommentIsSavedWithItsTagAndTheDriversComment()
        {
            using var app = AtStop("s23", 55.5980, 12.9890, "bo");
            app.See("[DrivingList]");
            app.Tap("Olof Berg");
            app.Pick("Yes");
            // Going back through the Stops toolbar and reopening the stop must work the same way
            // the second time.
            app.Tap("toolbar: Stops");
            app.See("[DrivingList]");
            app.Tap("Olof Berg");
            app.Pick("Yes");
            // The comment typed here ends up after the remark in the driver comment.
            app.Type("[: ]", "left at door");
            // The first try cancels at the remark choice and sends nothing; the second picks
            // Other, whose required comment follows.
            Save(app, "Delivered with remark", "Yes", "Cancel");
            Save(app, "Delivered with remark", "Yes", "Other");
            app.Pick("OK", "box torn");
            app.See("[DrivingList]");

            var update = app.Server.Updates.Single();
            // The remark comes first, then the typed comment, joined with a comma; this status is
            // sent as issue.
            Assert.Equal(("issue", "Other", "box torn, left at door"), (update.Status, update.SubStatus, update.DriverComment));
        }

        [Fact]
        public void TheOnlySubStatusOfAStatusAsksForItsRequiredComment()
        {
            // Removing the first sub-status of the second delivery status leaves exactly one,
            // Other.
            using var app = AtStop("s23", 55.5980, 12.9890, "bo", prepare: s => s.StatusOptions[0]["DeliveryStatuses"][1]["SubStatuses"].AsArray().RemoveAt(0));
            app.Tap("Olof Berg");
            app.Pick("Yes");
            app.Type("[: ]", "left at door");
            // Waits until the reduced options reach the phone, so Save does not run against the
            // old list.
            Assert.True(app.Phone.WaitFor(() => Get<SettingsHelper>().StatusOptions(Get<StopService>().CurrentStop).Exists(o => o.SubStatuses?.Count == 1), 10000));
            // Only Yes is answered: with one sub-status no choice is shown and the comment prompt
            // comes next.
            Save(app, "Delivered with remark", "Yes");
            app.Pick("OK", "box torn");
            app.See("[DrivingList]");

            var update = app.Server.Updates.Single();
            Assert.Equal(("issue", "Other", "box torn, left at door"), (update.Status, update.SubStatus, update.DriverComment));
        }

        [Fact]
        public void WithoutCustomerOptionsTheDefaultStatusesApplyAndAFailedStopNeedsNoProof()
        {
            // With no customer status options the default statuses apply, such as Not Collected
            // for this pickup.
            using var app = AtStop("s11", 59.2686, 18.1335, prepare: s => s.StatusOptions.Clear());
            Save(app, "Not Collected", "Weather");
            app.See("animation 3932-error-cross.json");
            app.See("Maria Holm");
            // The error animation must be gone once the next stop shows.
            Assert.DoesNotContain("animation 3932-error-cross.json", app.Phone.Screen);
            app.Pick("No");
            // No at this confirmation sends nothing, so the pickup's update stays the only one.
            Save(app, "Not Delivered", "No");

            var update = app.Server.Updates.Single();
            Assert.Equal(("notloaded", "Weather"), (update.Status, update.SubStatus));
        }

        [Fact]
        public void TheChecksAskOrBlockInTurnUntilEachIsMet()
        {
            using var app = AtStop("s12", 59.3465, 18.0790, prepare: s =>
            {
                // Requires a photo on delivery and moves s12's time window an hour ahead, so both
                // checks come into play.
                s.Configurations[0]["Delivery"]["RequirePhotoOnDelivery"] = new JsonObject { ["Enabled"] = true };
                StopOf(s, "s12").TimeWindowStart = DateTimeOffset.Now.AddHours(1);
            });
            app.Pick("No");
            // Each Save repeats the status with one more answer, showing the checks run one after
            // another and any No or block stops the save.
            Save(app, "Delivered", "No");
            Save(app, "Delivered", "Yes");
            // With no signature, photo or comment the save is blocked.
            app.Toast("Add a signature, a photo or a comment");
            app.Tap("<Sign>");
            Sign(app, "Maria Holm", 60);
            Save(app, "Delivered", "Yes");
            // Once signed, the photo rule from the configuration blocks next.
            app.Toast("A photo is required for this stop");
            app.Tap("<Add photo>");
            app.See("image http://");
            // Three questions follow in turn; only all Yes reaches the tracked-items rule.
            Save(app, "Delivered", "Yes", "No");
            Save(app, "Delivered", "Yes", "Yes", "No");
            Save(app, "Delivered", "Yes", "Yes", "Yes", "No");
            Save(app, "Delivered", "Yes", "Yes", "Yes", "Yes");
            app.Toast("Register the tracked items first");
            app.Tap("<Tracked items>");
            app.Tap("<[icon F133]>");
            var position = DeviceHost.Position;
            // Without a position the save stops after an OK and nothing is sent; the position is
            // restored for the final try.
            DeviceHost.Position = null;
            Save(app, "Delivered", "Yes", "Yes", "Yes", "OK");
            Assert.Empty(app.Server.Updates);

            DeviceHost.Position = position;
            Save(app, "Delivered", "Yes", "Yes", "Yes", "Yes");
            app.See("Lars Ek");
            Assert.Equal(59.3465, app.Server.Updates.Single().Latitude);
        }

        [Fact]
        public void AFailedSaveKeepsTheStopAndTheLastStopOpensTheRouteCompletedPage()
        {
            using var app = AtStop("s13", 59.3400, 18.0590, prepare: s =>
            {
                // Marks every stop with SortOrder below 3 as delivered.
                s.Drivers[0].Route.Stops.ForEach(stop => stop.Status = stop.SortOrder < 3 ? "delivered" : stop.Status);
                // Adds a Lost status with an English text to the first customer's delivery
                // statuses.
                s.StatusOptions[0]["DeliveryStatuses"].AsArray().Add(JsonNode.Parse("{\"Status\":\"lost\",\"Texts\":[{\"LanguageCode\":\"en\",\"DisplayText\":\"Lost\"}]}"));
            });
            Save(app, "Lost");
            // Saving Lost fails with a dialog and the stop stays open.
            Assert.True(app.Phone.WaitFor(() => UserDialogs.Pending?.Message == "Could not save the stop. Try again.", 10000));
            app.Pick("OK");
            // The second save succeeds on s13, after which the route completed page opens.
            Save(app, "Not delivered", "Recipient not home");
            app.See("[RouteCompletedView]");

            // s13's update comes first, then s14 is completed, and the route status becomes
            // completed.
            Assert.Equal(new[] { "s13 notdelivered", "s14 completed" }, app.Server.Updates.Select(u => u.StopId + " " + u.Status));
            Assert.Equal(("completed", "completed"), (StopOf(app.Server, "s14").Status, app.Server.Drivers[0].Route.Status));
        }

        [Fact]
        public void ParcelsOutsideThePlanNeedAReasonAndUndoAndDeleteTakeScansBack()
        {
            using var app = AtStop("s12", 59.3365, 18.0790);
            app.Tap("<Scan>");
            app.See("camera scanner");
            app.Phone.Scan("X-1");
            app.Tap("<[icon F415]>");
            app.Pick("OK", "ab");
            app.Phone.Scan("X-2");
            app.Tap("<[icon F415]>");
            app.Pick("OK", "from the sender");
            // Only one of the two unplanned codes stays listed after their reasons are given.
            app.See("1 Unplanned parcels");
            app.Phone.Scan("P-1001");
            app.See("1 / 2");
            // Undo takes P-1001 back, so the count returns to 0 / 2.
            app.Tap("<[icon F54C]>");
            app.See("0 / 2");
            // With X-2 deleted no scans remain, so closing asks for a reason each time; the first
            // close fails while s12 is off the server.
            app.Tap("row: X-2");
            app.Pick("Yes");
            var putBack = app.TakeOffServer("s12");
            app.Tap("<[icon F133]>");
            app.Pick("OK", "customer keeps them");
            app.Toast("Could not save the stop. Try again.");
            putBack();
            app.Tap("<[icon F133]>");
            app.Pick("OK", "customer keeps them");
            app.See("<Select status>");

            var scan = StopOf(app.Server, "s12").PickupDelivery.ScanData;
            // The stop is saved with Override on, the last reason given, and no scans.
            Assert.Equal((true, "customer keeps them", 0), (scan.Override, scan.OverrideReason, scan.Scanned.Count));
        }

        [Fact]
        public void TheScanningUnitViewsTakeEachStopsParcelsAndPickupTags()
        {
            using var app = AtStop("s11", 59.2686, 18.1335, scanningUnit: true);
            app.Tap("<Scan>");
            // The pickup scan view lists the planned pickup code before any scan.
            app.See("row: PU-1001");
            app.Phone.Scan("PU-1001");
            app.See("[icon F5E0] | PU-1001");
            // Saving s11 moves on to s12, whose delivery scan lists its planned parcels.
            Save(app, "Not collected", "No");
            app.Tap("<Scan>");
            app.See("row: P-1002");
            app.Type("[icon F072]", "P-1001");
            app.See("1 / 2");
            var focusRequests = 0;
            ((Entry)app.Phone.Elements.First(e => e.Element is HideSoftKeyboardEntry).Element).FocusChangeRequested += (s, e) => focusRequests++;
            // Leaving and reopening the scan view keeps the count, asks focus for the
            // hidden-keyboard entry, and lists only the parcel still to scan.
            app.Phone.Back();
            app.Tap("<Scan>");
            app.See("1 / 2");
            Assert.True(focusRequests > 0);
            Assert.Equal(new[] { "row: P-1002" }, app.Phone.Elements.Select(e => e.Text).Where(t => t.StartsWith("row: P-")));
            app.Phone.Back();
            app.Tap("<Scan pickups>");
            app.See("[PickupTagScanWithKeyboardWedgeView]");
            // Tags come from both camera and wedge and are stored with a #Pickup suffix; Undo
            // takes T-2 back before closing.
            app.Phone.Scan("T-1");
            app.Type("[icon F072]", "T-2");
            app.See("row: T-2#Pickup");
            app.Tap("<[icon F54C]>");
            app.Tap("<[icon F133]>");
            app.See("<Select status>");

            // Loaded holds the two delivery parcels and then T-1 with its suffix; T-2 was undone.
            Assert.Equal(new[] { "P-1001", "P-1002", "T-1#Pickup" }, StopOf(app.Server, "s12").PickupDelivery.ScanData.Loaded);
        }

        [Fact]
        public void APickupPhotoShowsFromItsUrlAndADoubleTapDeletesIt()
        {
            using var app = AtStop("s11", 59.2686, 18.1335);
            app.Tap("<Add photo>");
            app.See("image http://");
            var urls = StopOf(app.Server, "s11").PickupDelivery.ProofOfPickup.PhotoUrls;
            app.See("tap: image " + urls.Single());
            // A tap count of 2 is a double tap, which asks to delete the photo; Yes removes its
            // URL on the server and the image from the screen.
            Assert.True(app.Phone.Tap(app.Phone.Elements.Single(e => e.Text.StartsWith("tap: image http")).Number, 2));
            app.Pick("Yes");

            Assert.True(app.Phone.WaitFor(() => urls.Count == 0 && !app.Phone.Screen.Contains("tap: image http"), 10000));
        }

        [Fact]
        public void APickupSignatureNeedsANameAndFiftyPointsAndThenCountsAsProof()
        {
            using var app = AtStop("s11", 59.2686, 18.1335);
            app.Tap("<Sign>");
            // An empty name is refused first; 49 points are too short and 50 are accepted.
            app.Tap("<Save>");
            app.Toast("Enter the name of the person signing");
            Sign(app, "Lars Ek", 49);
            app.Toast("The signature is too short");
            Sign(app, "Lars Ek", 50);
            Save(app, "Collected", "Yes");
            app.See("Maria Holm");

            Assert.Equal("LARS EK", StopOf(app.Server, "s11").PickupDelivery.ProofOfPickup.Signature.FullName);
            // A collected pickup reaches the server as loaded.
            Assert.Equal("loaded", app.Server.Updates.Single().Status);
        }

        [Fact]
        public void TheDetailsCopyOpenTheMapCallTheConsumerAndRefresh()
        {
            using var app = AtStop("s12", 59.3365, 18.0790);
            app.Tap("Narrow street");
            app.Tap("Door code: 1234");
            app.Tap("Fragile: glassware.");
            // Holding the address copies it; tapping it opens the map at the stop's coordinates.
            Assert.True(app.Phone.Hold(app.Phone.Elements.First(e => e.Text.StartsWith("<Storgatan")).Number));
            app.Tap("<Storgatan");
            app.Tap("<+46701230002>");
            // The phone button offers a choice of numbers and dials the one picked.
            app.Pick("+46701230003");
            app.Type("[: ]", "rang twice");
            // A new haulier comment on the server shows after refresh, while the typed comment
            // survives it.
            StopOf(app.Server, "s12").PickupDelivery.Details["HaulierComment"] = JsonSerializer.SerializeToElement("Park in the yard.");
            app.Phone.Refresh();
            app.See("Park in the yard.");
            app.See("[: rang twice]");

            Assert.Equal(new[] { "clipboard Narrow street, park at the corner.", "clipboard Leave with the neighbour if not home. Door code: 1234 Staircase B ",
                "clipboard Fragile: glassware.", "clipboard Storgatan 12, 114 44 Stockholm", "map 59.3365,18.079", "dial +46701230003" }, DeviceHost.Log);
            // Four copies give four toasts, one each.
            Assert.Equal(4, UserDialogs.Toasts.Count(t => t == "Copied to clipboard"));
        }

        [Fact]
        public void MessagesShowTheUnreadCountRefreshAndAreAllReadOnTheServer()
        {
            using var app = AtStop("s12", 59.3365, 18.0790);
            // Returns the text right after the Messages button, the unread count; Screen is read
            // through Run first, before Elements is searched.
            string Unread()
            {
                app.Phone.Run(() => app.Phone.Screen);
                return app.Phone.Elements.SkipWhile(e => e.Text != "<Messages>").ElementAtOrDefault(1)?.Text;
            }
            Assert.True(app.Phone.WaitFor(() => Unread() == "2", 10000));
            // Spying starts here so the 20-second poll timer of the messages page is captured when
            // it opens.
            var timers = app.SpyOnTimers();
            var offMainThread = false;
            Get<StopMessagesViewModel>().ChatMessages.CollectionChanged += (s, e) => offMainThread |= Device.IsInvokeRequired;
            app.Tap("<Messages>");
            app.See("The customer asks for delivery after 10:00. | Kundtjänst Customer service");
            var messages = StopOf(app.Server, "s12").PickupDelivery.Messages;
            messages.Add(new StopMessage { Id = "m4", CreatedAt = DateTimeOffset.Now, Sender = "Maria Holm", Message = "I am home now." });
            app.Phone.Refresh();
            app.See("I am home now. | Kund Maria Holm");

            // A page over the messages and back: the 20 s poll goes on.
            app.Phone.Run(() => Application.Current.MainPage.Navigation.PushAsync(new ContentPage()));
            app.See("[ContentPage]");
            app.Phone.Run(() => Application.Current.MainPage.Navigation.PopAsync());
            messages.Add(new StopMessage { Id = "m5", CreatedAt = DateTimeOffset.Now, Sender = "Maria Holm", Message = "Ring twice." });
            // Last takes the newest 20-second timer, started on returning to the page; its tick
            // must fetch m5 and return true to keep polling.
            Assert.True(app.Phone.Run(timers.Last(t => t.Interval == TimeSpan.FromSeconds(20)).Tick));
            app.See("Ring twice. | Kund Maria Holm");
            Assert.False(offMainThread);
            // Tapping the icon button marks all messages read: the count drops to 0 and each
            // message on the server has HasBeenRead set.
            app.Tap("<[icon F513]>");

            Assert.True(app.Phone.WaitFor(() => Unread() == "0", 10000));
            Assert.All(messages, m => Assert.True(m.HasBeenRead));
        }
    }
}
