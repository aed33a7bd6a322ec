/*
 * Attaches a bearer token from UserStore to every outgoing HTTP request. When the server answers
 * 401 or 403, it asks the store for a silent login and resends once with the refreshed token. If
 * no token can be had, before sending or after the refresh, it logs the user out and swaps the
 * main page for the login view.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Dorvetec.Driver.App.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Dorvetec.Driver.App.Services.Http
{
    public class BearerTokenHandler : DelegatingHandler
    {
        private readonly UserStore _userStore;

        public BearerTokenHandler(UserStore userStore)
        {
            _userStore = userStore;
        }

        /// <summary>
        /// Adds the stored access token to every request. With no token, the user is logged out,
        /// the app shows the login page, and a 401 response is returned without sending.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var token = await _userStore.GetTokenAsync();

            if (token == null)
            {
                _userStore.Logout();
                // The page swap is posted to the main thread because SendAsync can run on a
                // background thread. It is queued, not awaited, so the 401 is returned at once.
                MainThread.BeginInvokeOnMainThread(() => Application.Current.MainPage = new LoginView());

                return new HttpResponseMessage(HttpStatusCode.Unauthorized) { RequestMessage = request };
            }

            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);

            var result = await base.SendAsync(request, cancellationToken);
            // There is only one retry; a second 401 or 403 after the refresh goes back to the
            // caller unchanged.
            if (!IsAuthorized(result))
            {
                await _userStore.SilentLoginAsync();
                token = await _userStore.GetTokenAsync();
                if (token == null)
                {
                    _userStore.Logout();
                    MainThread.BeginInvokeOnMainThread(() => Application.Current.MainPage = new LoginView());

                    // This returns the original failed response, not a newly built 401.
                    return result;
                }

                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
                result = await base.SendAsync(request, cancellationToken);
            }

            return result;
        }

        /// <summary>
        /// Only 401 and 403 trigger the refresh; every other status, including server errors,
        /// counts as authorized.
        /// </summary>
        private static bool IsAuthorized(HttpResponseMessage response)
        {
            if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
                return false;

            return true;
        }
    }
}
