/*
 * Checks the login flow end to end through AppRun: the empty login page, how the scan mode is
 * chosen on first start, a login that is remembered for the next start, refused logins, logging
 * out, and a start with a saved login while a route is under way. Each test starts a fresh app.
 * The first Pick answers the scanning-unit question shown on first start, before any field is
 * filled.
 */
using System;
using System.Linq;
using Acr.UserDialogs;
using Dorvetec.Driver.App.Services;
using Dorvetec.Driver.App.ViewModels;
using Dorvetec.Driver.App.ViewModels.Route;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;
using static Dorvetec.Driver.App.Tests.AppRun;

namespace Dorvetec.Driver.App.Tests
{
    public class LoginTests
    {
        [Fact]
        public void FirstStartShowsTheLoginPage()
        {
            using var app = new AppRun();

            app.See("[LoginView]");
            app.See("[Email: ]");
            app.See("[Password: ]");
            app.See("switch off");
            app.See("<Log in>");
        }

        [Fact]
        public void AFirstStartOnAZebraTcDeviceChoosesBuiltInScanningWithoutAsking()
        {
            // The device maker and model come from environment variables; the finally clears them
            // so later tests in the process see an ordinary device.
            Environment.SetEnvironmentVariable("DEVICE_MANUFACTURER", "Zebra Technologies");
            Environment.SetEnvironmentVariable("DEVICE_MODEL", "TC52");
            try
            {
                using var app = new AppRun();

                // Built-in mode is stored without any dialog, so Pending stays null, unlike other
                // first starts that wait on a pick.
                Assert.True(app.Phone.WaitFor(() => Preferences.Get("scanMode", "") == "BuiltIn", 10000));
                app.See("[LoginView]");
                Assert.Null(UserDialogs.Pending);
            }
            finally
            {
                Environment.SetEnvironmentVariable("DEVICE_MANUFACTURER", null);
                Environment.SetEnvironmentVariable("DEVICE_MODEL", null);
            }
        }

        [Fact]
        public void LogInOpensTheRoutePageAndTheNextStartGoesStraightThere()
        {
            using var app = new AppRun();
            app.Pick("No");
            app.Type("Email", "anna@example.com");
            app.Type("Password", "anna123");
            // The switch starts off and is tapped once before logging in.
            app.Tap("switch off");
            app.Tap("<Log in>");

            app.See("Load route R101");
            // After login the main page is a NavigationPage, and a toast has told the driver that
            // the position is shared.
            Assert.True(app.Phone.Run(() => Application.Current.MainPage is NavigationPage));
            Assert.Contains("Your position is shared while you drive a route", UserDialogs.Toasts);
            Assert.Equal("Anna Berg", Get<UserStore>().Name);

            // Start relaunches on the same stored state, so the saved login skips the login page.
            app.Start();
            app.See("Load route R101");
            Assert.Equal("anna@example.com", Get<UserStore>().StoredUserName);
        }

        [Fact]
        public void RefusedLoginsLeaveTheLoginPageReadyForTheNextTry()
        {
            using var app = new AppRun();
            // Yes to the first-start question selects the external-unit scan mode, checked after
            // the refused logins.
            app.Pick("Yes");
            var viewModel = Get<LoginViewModel>();

            app.Tap("<Log in>");
            app.Type("Email", "anna");
            app.Type("Password", "anna123");
            app.Tap("<Log in>");
            // A user name that is not an email address is refused on the phone with a toast.
            app.Toast("The user name must be an email address", 5000);

            app.Type("Email", "anna@example.com");
            app.Type("Password", "wrong");
            app.Tap("<Log in>");
            // After a wrong password the view model shows the bad-login state and enables the
            // button again, and no login is saved.
            Assert.True(app.Phone.WaitFor(() => viewModel.IsBadLogin && viewModel.IsLoginEnabled, 10000));
            Assert.False(Get<UserStore>().HasSavedLogin);
            Assert.Equal("ExternalUnit", Preferences.Get("scanMode", ""));

            app.Type("Password", "anna123");
            app.Tap("<Log in>");
            app.See("[RouteView]");
        }

        [Fact]
        public void LogOutAsksFirstAndReturnsToTheLoginPage()
        {
            using var app = new AppRun();
            var stop = app.Server.Drivers[0].Route.Stops[0];
            stop.Status = "inprogress";
            app.LogIn();
            app.See("| inprogress");

            app.Tap("image logo.png");
            app.Pick("Log out");
            // A stop still in progress makes log out ask a stronger question; No keeps the
            // session.
            Assert.Equal("A stop is still in progress. Do you still want to log out?", UserDialogs.Pending.Message);
            app.Pick("No");
            stop.Status = "pending";
            // With the stop pending again, a refresh shows it and the plain question is asked
            // next.
            Assert.True(app.Phone.Refresh());
            app.See("08:25 | pending");

            app.Tap("image logo.png");
            app.Pick("Log out");
            Assert.Equal("Do you want to log out?", UserDialogs.Pending.Message);
            app.Pick("Yes");
            app.See("[LoginView]");
            // Logging out removes the saved login and empties the stored token.
            Assert.False(Get<UserStore>().HasSavedLogin);
            Assert.Equal("", Preferences.Get("token", ""));
        }

        [Fact]
        public void AStartWithASavedLoginLoadsTheHauliersSettings()
        {
            using var app = new AppRun();
            // The driver's route is started on the server, so login lands on the driving list
            // named by page.
            app.Server.Drivers.Find(d => d.UserName == "bo@example.com").Route.Status = "started";
            app.LogIn("bo@example.com", "bo123", page: "[DrivingList]");

            app.Start();

            app.See("[DrivingList]");
            var routePage = Get<LoadRouteViewModel>();
            // The route page's view model still fetches in the background; once it stops,
            // CheckForRoute must be false.
            Assert.True(app.Phone.WaitFor(() => !routePage.IsGettingRoute, 10000));
            Assert.False(routePage.CheckForRoute);
        }
    }
}
