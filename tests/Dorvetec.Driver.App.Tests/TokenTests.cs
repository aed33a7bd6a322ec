/*
 * Checks what a page refresh does with the stored login token. When the server refuses the saved
 * token, the app gets a new one with the saved login and loads the route. When there is no token
 * and no saved password, the login page opens and route calls return 401.
 */
using System.Net;
using Dorvetec.Driver.App.Interfaces;
using Refit;
using Xamarin.Essentials;
using Xunit;
using static Dorvetec.Driver.App.Tests.AppRun;

namespace Dorvetec.Driver.App.Tests
{
    public class TokenTests
    {
        [Fact]
        public void ARefusedTokenIsRenewedWithTheSavedLogin()
        {
            using var app = new AppRun();
            app.LogIn();
            app.See("<Load route>");
            // Replaces the working token with one the server refuses, so the refresh has to get a
            // new one.
            Preferences.Set("token", "{\"id_token\":\"refused\"}");

            Assert.True(app.Phone.Refresh());

            // The test only waits for the stored token to contain this marker; the refused value
            // does not.
            Assert.True(app.Phone.WaitFor(() => Preferences.Get("token", "").Contains("eyJ"), 10000));
            app.See("Load route R101");
        }

        [Fact]
        public void WithoutTokenOrSavedLoginTheLoginPageOpens()
        {
            using var app = new AppRun();
            app.LogIn();
            app.See("<Load route>");
            Preferences.Remove("token");
            // An empty saved password leaves the app nothing to log in again with.
            Preferences.Set("password", "");

            Assert.True(app.Phone.Refresh());

            app.See("[LoginView]");
            var refused = Assert.ThrowsAsync<ApiException>(() => Get<IRouteApi>().GetMyRouteAsync()).Result;
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        }
    }
}
