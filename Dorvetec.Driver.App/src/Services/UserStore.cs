/*
 * Manages the driver's sign-in state. It logs in through the token API, keeps the token and the
 * saved login in Preferences, and reads user settings from Preferences. GetTokenAsync falls back
 * to SilentLoginAsync, which replays the saved login through LoginAsync, so tokens can be produced
 * without user input only after one successful login. A separate password in SecureStorage,
 * guarded by a biometric prompt, supports fingerprint login. Logout clears the saved login and
 * stops background tracking.
 */
using Xamarin.Essentials;
using Newtonsoft.Json;
using System.Threading.Tasks;
using Dorvetec.Driver.App.Interfaces;
using Dorvetec.Driver.App.Models;
using Plugin.Fingerprint;
using Microsoft.AppCenter;
using JWT.Serializers;
using JWT;
using JWT.Algorithms;
using System;
using Plugin.Fingerprint.Abstractions;
using Dorvetec.Driver.App.Resx;
using PropertyChanged;
using Dorvetec.Driver.App.Enums;
using Microsoft.AppCenter.Crashes;
using NLog;
using Dorvetec.Driver.App.Services.Tracking;

namespace Dorvetec.Driver.App.Services
{
    public class UserStore
    {
        private readonly ITokenApi _tokenApi;
        private readonly IBackgroundServiceHelper _backgroundTrackingService;
        private readonly ILogger _logger = LogManager.GetLogger(nameof(UserStore));

        public UserStore(ITokenApi tokenApi, IBackgroundServiceHelper backgroundTrackingService)
        {
            _tokenApi = tokenApi;
            _backgroundTrackingService = backgroundTrackingService;
        }

        /// <summary>
        /// Filled from the token's name claim after a successful login; it is not persisted.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Held in memory only: LoginAsync sets it and Logout clears it, so it starts false on
        /// every launch.
        /// </summary>
        public bool Authenticated { get; set; }

        #region Persisted

        public bool RememberUserName { get => Preferences.Get("rememberUser", false); set => Preferences.Set("rememberUser", value); }

        public string StoredUserName { get => Preferences.Get("storedUsername", ""); set => Preferences.Set("storedUsername", value); }

        /// <summary>
        /// True only when both a username and a password are saved, which LoginAsync does after a
        /// successful login.
        /// </summary>
        public bool HasSavedLogin
        {
            get
            {
                return !string.IsNullOrEmpty(Preferences.Get("username", ""))
                    && !string.IsNullOrEmpty(Preferences.Get("password", ""));
            }
        }

        public bool GuidedScanning { get => Preferences.Get("guidedScanning", true); set => Preferences.Set("guidedScanning", value); }
        public string ScanMode { get => Preferences.Get("scanMode", Enums.ScanMode.Camera.ToString()); set => Preferences.Set("scanMode", value); }

        /// <summary>
        /// The ScanMode getter returns its default without storing it, so this stays false until
        /// the setter has run.
        /// </summary>
        public bool HasSetScanMode { get => Preferences.ContainsKey("scanMode"); }

        private async Task<AuthToken> GetAuthTokenAsync()
        {
            await Task.Yield();

            var tokenStr = Preferences.Get("token", "");
            // An empty stored string, including the one Logout writes, reads as no token.
            return tokenStr != "" ? JsonConvert.DeserializeObject<AuthToken>(tokenStr) : null;
        }

        private async Task SetTokenAsync(AuthToken token)
        {
            await Task.Yield();

            if (token != null)
            {
                Preferences.Set("token", JsonConvert.SerializeObject(token));
            }
            else
            {
                Preferences.Remove("token");
            }
        }

        /// <summary>
        /// Only a missing token triggers a re-login; a stored token is returned as is. The result
        /// stays null when there is no saved username or the silent login fails.
        /// </summary>
        public async Task<AuthToken> GetTokenAsync()
        {
            var token = await GetAuthTokenAsync();
            if (token == null)
            {
                await SilentLoginAsync();
                token = await GetAuthTokenAsync();
            }

            return token;
        }

        #endregion

        public async Task SilentLoginAsync()
        {
            var savedUserName = Preferences.Get("username", "");
            var savedPassword = Preferences.Get("password", "");
            // An empty saved password is still sent as long as a username exists. Because
            // rememberMe is passed as true, a success also sets StoredUserName and
            // RememberUserName.
            if (savedUserName != "")
            {
                await LoginAsync(savedUserName, savedPassword, true);
            }
        }

        public async Task LoginAsync(string userName, string password, bool rememberMe)
        {
            _logger.Trace("Begin login user. Rememberme: {rememberme}", rememberMe);

            AuthToken token = null;
            try
            {
                _logger.Info("Fetching token");
                token = await _tokenApi.LoginAsync(new TokenRequest(userName, password));
                await SetTokenAsync(token);
                // The saved login that HasSavedLogin and SilentLoginAsync read.
                Preferences.Set("username", userName);
                Preferences.Set("password", password);
            }
            catch
            {
                // Failure is reported only through state: the token and saved login are cleared,
                // the displayed username is cleared unless it is remembered, and Authenticated
                // becomes false; nothing is rethrown.
                _logger.Warn("Failed fetching token");
                await SetTokenAsync(null);

                if (!RememberUserName)
                    StoredUserName = "";

                Preferences.Set("username", "");
                Preferences.Set("password", "");
                Authenticated = false;
                return;
            }
            Authenticated = true;
            AppCenter.SetUserId(userName);
            // Decodes the access token to get the display name and the haulier id that App Center
            // reports attach.
            var tokenDecoded = GetTokenContent(token.AccessToken);
            Name = tokenDecoded.name;
            var properties = new Microsoft.AppCenter.CustomProperties();
            properties.Set("HaulierId", tokenDecoded.customhaulier_id);
            AppCenter.SetCustomProperties(properties);

            if (rememberMe)
            {
                StoredUserName = userName;
                RememberUserName = true;
            }
            else
            {
                StoredUserName = "";
                RememberUserName = false;
            }
            _logger.Trace("End login user");
        }

        public void Logout()
        {
            Preferences.Set("password", "");
            Preferences.Set("username", "");

            if (!RememberUserName)
            {
                StoredUserName = "";
            }

            // Clears the token in both stores; the empty Preferences value reads as no token.
            SecureStorage.Remove("token");
            Preferences.Set("token", "");
            Authenticated = false;

            _backgroundTrackingService.Stop();
        }

        /// <summary>
        /// Saves the password for biometric login only when a fingerprint sensor is available, the
        /// password differs from the stored one and rememberMe is set, and only after a successful
        /// prompt. With rememberMe off, the stored password is cleared even when there is no
        /// sensor.
        /// </summary>
        public async Task TryToStorePassword(bool rememberMe, string password)
        {
            _logger.Trace("Begin try store password. RememberMe: {rememberMe}", rememberMe);
            var authentication = await CrossFingerprint.Current.IsAvailableAsync(false);
            if (authentication)
            {
                var storedPass = await GetStoredPassword();
                // An unchanged password skips the prompt, since saving it would change nothing.
                authentication = password != storedPass;
            }
            if (authentication && rememberMe)
            {
                var biometricResults = await CrossFingerprint.Current.AuthenticateAsync(new AuthenticationRequestConfiguration(
                    AppTranslations.LoginView_Biometrics_StorePassword_Title,
                    AppTranslations.LoginView_Biometrics_StorePassword));
                if (biometricResults.Authenticated)
                {
                    _logger.Info("storing password");
                    await SetStoredPassword(password);
                }
                else
                {
                    _logger.Info("biometric authentication failed");
                }
            }
            if (!rememberMe)
            {
                _logger.Info("clearing stored password");
                await SetStoredPassword(string.Empty);
            }
            _logger.Trace("End store password");
        }

        /// <summary>
        /// Returns true only when a sensor is available, a non-empty password is stored, rememberMe
        /// is set and the prompt succeeds. Because &amp;&amp; short-circuits, the prompt appears
        /// only when all the other conditions hold.
        /// </summary>
        public async Task<bool> TryLoginWithBiometrics(bool rememberMe)
        {
            _logger.Trace(" Authenticating user with biometrics");
            var biometrics = await CrossFingerprint.Current.IsAvailableAsync(false);
            if (biometrics)
            {
                biometrics = !string.IsNullOrEmpty(await GetStoredPassword());
            }
            return biometrics && rememberMe && (await CrossFingerprint.Current.AuthenticateAsync((new AuthenticationRequestConfiguration(
            AppTranslations.LoginView_Biometrics_Login_Title,
            AppTranslations.LoginView_Biometrics_Login)))).Authenticated;
        }
        /// <summary>
        /// Decodes the JWT payload JSON and maps it onto JwtToken, from which the name and
        /// customhaulier_id are read.
        /// </summary>
        private JwtToken GetTokenContent(string token)
        {
            var serializer = new JsonNetSerializer();
            var provider = new UtcDateTimeProvider();
            var validator = new JwtValidator(serializer, provider);
            var urlEncoder = new JwtBase64UrlEncoder();
            var algorithmFactory = new HMACSHAAlgorithmFactory();

            var decoder = new JwtDecoder(serializer, validator, urlEncoder, algorithmFactory);
            return JsonConvert.DeserializeObject<JwtToken>(decoder.Decode(token));
        }

        /// <summary>
        /// SecureStorage failures return an empty string. A missing key gives null, which
        /// TryToStorePassword treats as a different password.
        /// </summary>
        public async Task<string> GetStoredPassword()
        {
            try
            {
                return await SecureStorage.GetAsync("storedPassword").ConfigureAwait(false);
            }
            catch
            {
                return string.Empty;
            }
        }

        private async Task SetStoredPassword(string password)
        {
            try
            {
                await SecureStorage.SetAsync("storedPassword", password);
            }
            catch (Exception ex)
            {
                // Failures are reported to App Center and not rethrown, so the caller cannot tell
                // that the save failed.
                Crashes.TrackError(ex);
            }
        }
    }
}
