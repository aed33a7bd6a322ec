/*
 * Base view model that raises property-change notifications on the main thread, runs Xamarin.Forms
 * navigation on the main thread, and reads and writes scan settings kept in a UserStore. Only the
 * four-argument constructor sets the stop service and the app menu command, and it subscribes to
 * stop-service events so that a route change or a route assignment replaces the main page with a
 * RouteView. Logout asks for confirmation, clears the user store and the stop service, and then
 * shows the login page. Analytics events are sent through AppCenter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using AsyncAwaitBestPractices.MVVM;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using NLog;
using Dorvetec.Driver.App.Enums;
using Dorvetec.Driver.App.Models;
using Dorvetec.Driver.App.Resx;
using Dorvetec.Driver.App.Services;
using Dorvetec.Driver.App.Services.Settings;
using Dorvetec.Driver.App.Services.UI;
using Dorvetec.Driver.App.Styling;
using Dorvetec.Driver.App.Views;
using Dorvetec.Driver.App.Views.Route;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Dorvetec.Driver.App.ViewModels {
    public class ViewModelBase : INotifyPropertyChanged {
        /// <summary>
        /// These stay null when the parameterless constructor is used, and the three-argument
        /// constructor leaves the stop service null.
        /// </summary>
        private readonly UserStore _userStore = null;
        private readonly StopService _stopService = null;
        private readonly DialogService _dialogService = null;

        protected readonly ILogger _logger;

        /// <summary>
        /// satisfies the INotifyPropertyChanged interface
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        private INavigation navigation;

        /// <summary>
        /// Helper for INavigation
        /// </summary>
        public INavigation Navigation {
            get { return navigation; }
            set {
                // Assigning the same navigation instance again returns early, so listeners are not
                // notified.
                if (Equals(navigation, value)) {
                    return;
                }

                navigation = value;
                OnPropertyChanged(nameof(Navigation));
            }
        }

        /// <summary>
        /// Opens the options overlay
        /// </summary>
        public IAsyncCommand AppMenuCommand { get; }

        public SettingsHelper SettingsHelper { get; }

        public bool GuidedScanning => _userStore.GuidedScanning;

        /// <summary>
        /// True for BuiltIn or ExternalUnit and false for Camera, so it tells whether a hardware
        /// scanner rather than the camera is in use.
        /// </summary>
        public bool UseScanningUnit => ScanMode == ScanMode.BuiltIn || ScanMode == ScanMode.ExternalUnit;

        public ScanMode ScanMode {
            get {
                // The store keeps the mode as a string, for example "ExternalUnit" parses to that
                // value, while null or an unrecognised name falls back to Camera.
                return Enum.TryParse<ScanMode>(_userStore.ScanMode, out ScanMode scanMode) ? scanMode : ScanMode.Camera;
            }
        }

        public ViewModelBase() {
            // The logger is named after the runtime type, so each derived view model logs under
            // its own class name.
            _logger = LogManager.GetLogger(GetType().Name);
        }

        public ViewModelBase(UserStore userStore, SettingsHelper settingsHelper, DialogService dialogService) {
            _userStore = userStore;
            _dialogService = dialogService;

            _logger = LogManager.GetLogger(GetType().Name);

            SettingsHelper = settingsHelper;
        }

        public ViewModelBase(UserStore userStore, StopService stopService, DialogService dialogService, SettingsHelper settingsHelper) {
            _userStore = userStore;
            _stopService = stopService;
            _dialogService = dialogService;

            SettingsHelper = settingsHelper;

            AppMenuCommand = new AsyncCommand(ShowAppMenuAsync);

            _logger = LogManager.GetLogger(GetType().Name);

            // Listeners
            _stopService.ActiveRouteChanged += (object sender, EventArgs args) => {
                SetMainPage(new RouteView());
            };
            _stopService.OnRouteAssigned += (object sender, EventArgs args) => {
                SetMainPage(new RouteView());
            };
        }

        public void OnPropertyChanged([CallerMemberName] string propName = null) {
            // The notification is posted to the main thread and not awaited, so callers on
            // background threads return at once while bindings update on the UI thread.
            MainThread.BeginInvokeOnMainThread(() => {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
            });
        }

        private async Task ShowAppMenuAsync() {
            TrackEvent("Show App Menu");

            // The action sheet returns the text of the chosen button, so the code compares against
            // the same strings it passed in. Any other result, such as a cancel, matches neither
            // branch and does nothing.
            string action = await _dialogService.ActionSheetAsync(AppTranslations.common_Options, AppTranslations.common_Logout, "Debug");
            if (action == "Debug") {
                await PushAsync(new DebugView());
            }

            if (action == AppTranslations.common_Logout) {
                await LogoutAsync();
            }
        }

        public async Task LogoutAsync() {
            TrackEvent("Logout");

            // If any stop still has status "inprogress", the user is warned about undelivered
            // stops. Otherwise the ordinary logout confirmation is shown.
            if (_stopService.Stops.Count(x => x.Status == "inprogress") > 0) {
                bool doLogout = await _dialogService.ConfirmAsync(AppTranslations.common_RouteNotFinished, AppTranslations.common_LogoutUndelivered);

                if (!doLogout) {
                    return;
                }
            } else {
                bool doLogout = await _dialogService.ConfirmAsync(AppTranslations.common_Logout, AppTranslations.common_LogoutConfirm);

                if (!doLogout) {
                    return;
                }
            }

            // Runs only after confirmation: the user is logged out, stop data is reset, and then
            // the login page replaces the whole navigation stack.
            _userStore.Logout();

            _stopService.Reset();

            SetMainPage(new LoginView());
        }

        public async Task PushModalAsync(Page page) {
            _logger.Trace("Pushing modal {Modal}", page.GetType().Name);

            // A modal is pushed only when no NavigationPage already on the modal stack has this
            // same page instance as its root, so repeated taps do not stack duplicates.
            if (!Navigation.ModalStack.OfType<NavigationPage>().Any(x => x.RootPage == page)) {
                // The page is wrapped in a NavigationPage that uses the theme header colour, so
                // the modal shows a navigation bar.
                await MainThread.InvokeOnMainThreadAsync(async () => await Navigation.PushModalAsync(new NavigationPage(page) { BarBackgroundColor = DynamicTheme.HeaderColor }));
            }
        }

        public async Task PushAsync(Page page) {
            _logger.Trace("Pushing view {page}", page.GetType().Name);

            await MainThread.InvokeOnMainThreadAsync(async () => await Navigation.PushAsync(page));
        }

        public async Task PopAsync() {
            _logger.Trace($"PopAsync");

            await MainThread.InvokeOnMainThreadAsync(async () => await Navigation.PopAsync());
        }

        public async Task PopModalAsync() {
            _logger.Trace("Popping modal");

            try {
                // Any failure, for example popping when no modal is open, is logged as a warning
                // and not rethrown to the caller.
                await MainThread.InvokeOnMainThreadAsync(async () => await Navigation.PopModalAsync());
            }
            catch (Exception ex) {
                _logger.Warn(ex, "error popping modal");
            }
        }

        public async Task PopToRootAsync() {
            _logger.Trace("pop to root page");

            try {
                await MainThread.InvokeOnMainThreadAsync(async () => await Navigation.PopToRootAsync());
            }
            catch (Exception ex) {
                _logger.Warn(ex, "error popping to root page");
            }
        }

        public void SetMainPage(Page page) {
            _logger.Info("Setting Mainpage to {pageName}", page.GetType().Name);

            // Replacing MainPage discards the current navigation stack. The new root gets a themed
            // navigation bar.
            MainThread.BeginInvokeOnMainThread(() => Application.Current.MainPage = new NavigationPage(page) { BarBackgroundColor = DynamicTheme.HeaderColor });
        }

        public void SetFullScreenMainPage(Page page) {
            _logger.Info("Setting Fullscreen Mainpage to {pageName}", page.GetType().Name);
            // Unlike SetMainPage, the page is not wrapped in a NavigationPage, so no navigation
            // bar is shown.
            MainThread.BeginInvokeOnMainThread(() => Application.Current.MainPage = page);
        }

        /// <summary>
        /// Use for all events where AppCenter will show event (not debug and obsolete stuff)
        /// </summary>
        public void TrackEvent(string message) {
            // The user name is attached as "Id". Because of the null-conditional access, the value
            // is null when no user store was supplied.
            Analytics.TrackEvent(message, new Dictionary<string, string> { { "Id", _userStore?.Name } });
        }

        public void TrackEvent(string message, Dictionary<string, string> attributes) {
            Analytics.TrackEvent(message, attributes);
        }

        public bool IsScanModeSet() {
            return _userStore.HasSetScanMode;
        }

        public async Task CopyToClipBoard(string text) {
            // The clipboard write and the toast both run inside the main-thread call, so the toast
            // appears only after the text is set.
            await MainThread.InvokeOnMainThreadAsync(async () => {
                await Clipboard.SetTextAsync(text);

                _dialogService.ShowToast(AppTranslations.common_Copied_To_Clipboard, false);
            });
        }

        internal void ToggleGuidedScanning(bool value) {
            _userStore.GuidedScanning = value;
        }

        internal void ToggleFingerScanner(bool value) {
            // True stores ExternalUnit and false stores Camera. This toggle never selects BuiltIn.
            _userStore.ScanMode = value ? ScanMode.ExternalUnit.ToString() : ScanMode.Camera.ToString();
        }

        internal void SetScanMode(string selectedScanMode) {
            // Each branch stores a mode and raises ScanMode change. An unparseable name becomes
            // Camera, and BuiltIn on a device without support shows a toast and also becomes
            // Camera.
            if (!Enum.TryParse<ScanMode>(selectedScanMode, out ScanMode scanMode)) {
                _userStore.ScanMode = ScanMode.Camera.ToString();
                OnPropertyChanged(nameof(ScanMode));
            } else {
                if (scanMode == ScanMode.BuiltIn && !SettingsHelper.IsBuiltInScanningSupported()) {
                    _dialogService.ShowToast(AppTranslations.common_ScanMode_BuiltIn_NotSupported, false);
                    _userStore.ScanMode = ScanMode.Camera.ToString();
                    OnPropertyChanged(nameof(ScanMode));
                } else {
                    _userStore.ScanMode = scanMode.ToString();
                    OnPropertyChanged(nameof(ScanMode));
                }
            }
        }
    }
}
