/*
 * Drives the login screen. InitAsync stops the background service and restores the stored user
 * name and remember-me choice. It then requests camera and location permissions, chooses a scan
 * mode if none is set, and tries biometric authentication; on success it loads the stored password
 * and calls LoginAsync itself. LoginAsync validates the input and authenticates through UserStore.
 * On success it loads haulier configuration, stores the password, loads the theme and replaces the
 * main page with the route view. IsLoginEnabled is derived from IsAuthenticating, UserName and
 * Password, so each of their setters also raises its change.
 */
using AsyncAwaitBestPractices.MVVM;
using System;
using System.Threading.Tasks;
using Dorvetec.Driver.App.Enums;
using Dorvetec.Driver.App.Resx;
using Dorvetec.Driver.App.Services;
using Dorvetec.Driver.App.Services.Settings;
using Dorvetec.Driver.App.Services.Tracking;
using Dorvetec.Driver.App.Services.UI;
using Dorvetec.Driver.App.Styling;
using Dorvetec.Driver.App.Views.Route;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Dorvetec.Driver.App.ViewModels
{
    public class LoginViewModel : ViewModelBase
    {
        private bool _isAuthenticating;
        private bool _isBadLogin;
        private string _username;
        private string _password;
        private bool _rememberMe;
        private readonly UserStore _userStore;
        private readonly DialogService _dialogService;
        private readonly IBackgroundServiceHelper _backgroundServiceHelper;
        private string _environment;
        private bool _usedBiometricsToAuth;

        /// <summary>
        /// Set while a login is in progress; raising IsLoginEnabled here makes anything bound to it
        /// re-evaluate for the duration.
        /// </summary>
        public bool IsAuthenticating
        {
            get => _isAuthenticating;
            set
            {
                if (_isAuthenticating == value) return;
                _isAuthenticating = value;
                OnPropertyChanged(nameof(IsLoginEnabled));
                OnPropertyChanged();
            }
        }

        public bool IsBadLogin
        {
            get => _isBadLogin;
            set
            {
                if (_isBadLogin == value) return;
                _isBadLogin = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Example: with UserName "a@b" and an empty Password this is false. Once a password is
        /// typed and no login is running, it becomes true.
        /// </summary>
        public bool IsLoginEnabled => !IsAuthenticating && !string.IsNullOrEmpty(UserName) && !string.IsNullOrEmpty(Password);

        public string UserName
        {
            get => _username;
            set
            {
                if (string.Equals(_username, value, StringComparison.Ordinal)) return;
                _username = value;
                OnPropertyChanged(nameof(IsLoginEnabled));
                OnPropertyChanged();
            }
        }

        public string Password
        {
            get => _password;
            set
            {
                if (string.Equals(_password, value, StringComparison.Ordinal)) return;
                _password = value;
                OnPropertyChanged(nameof(IsLoginEnabled));
                OnPropertyChanged();
            }
        }

        public bool RememberMe
        {
            get => _rememberMe;
            set
            {
                if (_rememberMe == value) return;
                _rememberMe = value;
                OnPropertyChanged();
            }
        }

        public string VersionInformation => AppInfo.VersionString;

        public string Environment
        {
            get => _environment;
            set
            {
                if (string.Equals(_environment, value, StringComparison.Ordinal)) return;
                _environment = value;
                OnPropertyChanged();
            }
        }

        public bool UsedBiometricsToAuth
        {
            get => _usedBiometricsToAuth;
            set
            {
                if (_usedBiometricsToAuth == value) return;
                _usedBiometricsToAuth = value;
                OnPropertyChanged();
            }
        }

        public IAsyncCommand LoginCommand { get; }

        /// <summary>
        /// Raised by LoginAsync when either UserName or Password is null or empty, not only the
        /// user name.
        /// </summary>
        public event EventHandler MissingUserName;

        public LoginViewModel(SettingsHelper settingsHelper, UserStore userStore, DialogService dialogService, LocationTracker tracker, IBackgroundServiceHelper backgroundServiceHelper) : base(userStore, settingsHelper, dialogService)
        {
            _userStore = userStore;
            _dialogService = dialogService;
            _backgroundServiceHelper = backgroundServiceHelper;
            LoginCommand = new AsyncCommand(LoginAsync);
            Environment = Startup.Configuration["Environment"];
        }

        public async Task InitAsync()
        {
            // The escaped braces put the literal text {LoginViewModel} in the message, and the
            // class name is also passed as an argument.
            _logger.Trace($"Begin Initiating {{{nameof(LoginViewModel)}}}", nameof(LoginViewModel));

            // The background service is stopped each time this screen initializes, before any
            // credentials are checked.
            _backgroundServiceHelper.Stop();

            UserName = _userStore.StoredUserName;
            RememberMe = _userStore.RememberUserName;

            // Request permissions
            await RequestPermissionsAsync<Permissions.Camera>();
            // Permissions are requested one after the other. A refusal only shows a toast, and
            // initialization carries on.
            await RequestPermissionsAsync<Permissions.LocationWhenInUse>();

            // A scan mode is chosen only when none is set yet: built-in scanning when the device
            // supports it, otherwise the user is asked whether to use a scanning unit. The two
            // blocks test opposite results of IsBuiltInScanningSupported.
            if (!IsScanModeSet() && SettingsHelper.IsBuiltInScanningSupported())
            {
                SetScanMode(ScanMode.BuiltIn.ToString());
            }

            if (!IsScanModeSet() && !SettingsHelper.IsBuiltInScanningSupported())
            {
                var useScanningUnit = await _dialogService.ConfirmAsync(AppTranslations.LoginView_BarcodeScanningOption, AppTranslations.LoginView_UseScanningUnitDialogText);
                // The dialog's answer is passed straight on, so a decline reaches
                // ToggleFingerScanner as false rather than being skipped.
                ToggleFingerScanner(useScanningUnit);
            }

            // The remember-me value just restored from the store is passed along to the biometric
            // attempt.
            UsedBiometricsToAuth = await _userStore.TryLoginWithBiometrics(RememberMe);

            if (UsedBiometricsToAuth)
            {
                _logger.Info("User authenticated with biometrics, fetching stored password");
                Password = await _userStore.GetStoredPassword();
                // Called directly rather than through LoginCommand. UsedBiometricsToAuth is
                // already true here, so LoginAsync will not store the password again.
                await LoginAsync();
            }
            else
            {
                _logger.Info("User didn't authenticate with biometrics");
                // Clearing the password keeps IsLoginEnabled false until the user types one.
                Password = string.Empty;
            }

            _logger.Trace("End initiating");
        }

        private async Task LoginAsync()
        {
            _logger.Trace("Begin login user");
            // Checked before IsAuthenticating is set, so this early exit leaves the busy state
            // untouched.
            if (string.IsNullOrEmpty(UserName) || string.IsNullOrEmpty(Password))
            {
                MissingUserName?.Invoke(this, EventArgs.Empty);
                return;
            }

            IsAuthenticating = true;
            IsBadLogin = false;

            // A user name without @ is rejected before the loading indicator appears: "driver1"
            // fails here, while "a@b" continues. IsAuthenticating is reset by hand because this
            // return comes before the try block and its finally.
            if(!UserName.Contains("@"))
            {
                IsBadLogin = true;
                _dialogService.ShowToast(AppTranslations.LoginView_UserNameError);
                IsAuthenticating = false;
                return;
            }

            _dialogService.ShowLoading(AppTranslations.LoginView_LoginLoading);
            try
            {
                await _userStore.LoginAsync(UserName, Password, RememberMe);
                if (_userStore.Authenticated)
                {
                    _logger.Info("User logged in successfully");

                    // Haulier configuration loads only after authentication succeeds. An exception
                    // here goes to the catch below, and SetMainPage is never reached.
                    await SettingsHelper.LoadHaulierConfiguration();

                    // When biometrics supplied the password, it came from storage, so it is not
                    // written back.
                    if (!UsedBiometricsToAuth)
                    {
                        await _userStore.TryToStorePassword(RememberMe, Password);
                    }

                    _dialogService.ShowToast(AppTranslations.LoginView_TrackInfo);
                    DynamicTheme.Load();
                    _dialogService.HideLoading();
                    IsAuthenticating = false;
                    TrackEvent("Logged in");

                    // Instance is cleared and then read back for SetMainPage, so the main page
                    // gets whatever RouteView's getter returns after the reset.
                    RouteView.Instance = null;

                    SetMainPage(RouteView.Instance);
                }
                else
                {
                    _logger.Info("User failed to login");
                    TrackEvent("Failed to login");
                    // Only a completed but unauthenticated attempt marks the login as bad. An
                    // exception instead shows the login-failed toast and leaves IsBadLogin false,
                    // as set above.
                    IsBadLogin = true;
                }
            }
            catch (Exception e)
            {
                _logger.Warn(e, "handled exception occured");
                _dialogService.ShowToast(AppTranslations.LoginView_LoginFailed);
            }
            finally
            {
                // Runs after success, failure and exception alike, so the loading indicator is
                // hidden and the form re-enabled on every path that showed it.
                _dialogService.HideLoading();
                IsAuthenticating = false;
            }
            _logger.Trace("End login user");
        }

        private async Task RequestPermissionsAsync<TPermission>() where TPermission : Permissions.BasePermission, new()
        {
            _logger.Trace("Begin Requesting permission for {permission}", typeof(TPermission).Name);
            // A request is made only when the permission is not already granted, so a granted
            // permission causes no prompt. On refusal the toast names the permission type, for
            // example Camera for Permissions.Camera, and nothing is thrown.
            var status = await Permissions.CheckStatusAsync<TPermission>();

            if (status != PermissionStatus.Granted)
            {
                status = await Permissions.RequestAsync<TPermission>();
                if(status != PermissionStatus.Granted)
                {
                    _dialogService.ShowToast($"WELRAVIA requires the {typeof(TPermission).Name} permission");
                }
            }
            _logger.Trace("End requesting permissiong for {permmission}, status {status}", typeof(TPermission).Name, status);
        }


    }
}
