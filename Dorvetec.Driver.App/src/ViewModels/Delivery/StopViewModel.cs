/*
 * View model behind a single delivery or pickup stop screen: it exposes the current stop from
 * StopService as bindable properties, and it opens the scan, signature, photo, message,
 * tracked-item and driving-list views. LoadedDeliveryAsync resets per-stop state, loads photos and
 * messages, raises every bound property through RefreshProperties, and may offer navigation when
 * the driver is far from the address. Saving runs a chain: the driver picks a status and possibly
 * a sub status, validation checks run one after another, a location fix is taken, the stop is sent
 * through StopService, and the view model then loads the next stop or leaves the route. Most
 * properties branch on Stop.GetStopAction(), whose values "delivering" and "loading" choose
 * between the ProofOfDelivery and ProofOfPickup data and between the scan lists used. Events from
 * the photo, scan and tracked-item view models call back into this class to raise changed
 * properties again.
 */
using Acr.UserDialogs;
using AsyncAwaitBestPractices.MVVM;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using MvvmHelpers;
using Refit;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Dorvetec.Driver.App.Extensions;
using Dorvetec.Driver.App.Models;
using Dorvetec.Driver.App.Resx;
using Dorvetec.Driver.App.Services;
using Dorvetec.Driver.App.Services.Logging;
using Dorvetec.Driver.App.Services.Settings;
using Dorvetec.Driver.App.Services.Tracking;
using Dorvetec.Driver.App.Services.UI;
using Dorvetec.Driver.App.Views;
using Dorvetec.Driver.App.Views.Delivery;
using Dorvetec.Driver.App.Views.Route;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Dorvetec.Driver.App.ViewModels.Delivery
{
    public class StopViewModel : ViewModelBase
    {
        /// <summary>
        /// Compared with TimeSpan.TotalSeconds in ValidateStopTimeWindowAsync, so it marks a point
        /// 30 seconds before the time window opens.
        /// </summary>
        private const int EARLY_DELIVERY_THRESHOLD_WARNING = -30;
        /// <summary>
        /// Threshold for the distance returned by LocationTracker.CurrentDistanceFromAsync; at or
        /// above it, completing the stop asks the driver to confirm.
        /// </summary>
        private const int MAX_DISTANCE_WARNING_METERS = 300;
        private bool _isRefreshing;
        /// <summary>
        /// Gates SaveAsync against repeated taps; each early exit and the normal path in SaveAsync
        /// set it back to true.
        /// </summary>
        private bool _isSaveEnabled;
        private readonly LogFileService _loggingService;
        private readonly StopService _stopService;
        private readonly DialogService _dialogService;
        /// <summary>
        /// Messages for the current stop, filled by CheckMessagesAsync and passed by reference to
        /// StopMessagesView, so the read state that view changes shows up in UnreadMessageCount.
        /// </summary>
        private readonly List<StopMessage> _stopMessages = new List<StopMessage>();
        private readonly LocationTracker _locationTracker;
        private readonly IBackgroundServiceHelper _backgroundServiceHelper;

        public event EventHandler CompletionSucceeded;
        public event EventHandler CompletionFailed;
        public event EventHandler MessagesUpdated;

        /// <summary>
        /// Not stored here: each read goes to StopService.CurrentStop, so after GetNextInProgress
        /// or RefreshStopAsync every derived property reflects the new stop once its change is
        /// raised.
        /// </summary>
        public Stop Stop => _stopService.CurrentStop;

        public bool IsRefreshing
        {
            get { return _isRefreshing; }
            set
            {
                if (_isRefreshing == value)
                    return;
                _isRefreshing = value;
                OnPropertyChanged();
            }
        }

        public bool IsSaveEnabled
        {
            get { return _isSaveEnabled; }
            set
            {
                if (_isSaveEnabled == value)
                    return;
                _isSaveEnabled = value;
                OnPropertyChanged();
            }
        }

        public bool HasConsumerComment => !string.IsNullOrEmpty(ConsumerInformationText);

        public bool HasMessages => _stopMessages.NullSafeAny();

        /// <summary>
        /// Counts messages whose HasBeenRead is false; ValidateDriverReadAllMessagesAsync asks for
        /// confirmation when this is above zero.
        /// </summary>
        public int UnreadMessageCount => _stopMessages?.Count(x => !x.HasBeenRead) ?? 0;

        public bool HasManyPhoneNumbers => Stop.PickupDelivery.ConsumerDetails.ExtraPhoneNumbers.NullSafeAny();

        public bool HasConsumerDeliveryOption => !string.IsNullOrEmpty(Stop?.PickupDelivery.ConsumerDetails.DeliveryOption);

        /// <summary>
        /// Maps the consumer's delivery option tag to display text; an unknown or null tag gives an
        /// empty string.
        /// </summary>
        public string ConsumerDeliveryOption => GetDeliveryOptionTranslation(Stop?.PickupDelivery.ConsumerDetails.DeliveryOption);

        public bool HasPickup => SettingsHelper.HasPickup(Stop);

        public bool RequireTrackedItems => SettingsHelper.HasTrackedItems(Stop);

        public bool HasRegisteredTrackedItems => Stop.PickupDelivery.TrackedItems.NullSafeAny(x => x.IncomingCount.HasValue || x.OutgoingCount.HasValue);

        public string ConsumerInformationText => CreateConsumerInformationText();

        /// <summary>
        /// True when any of these is present: consumer information text, haulier comment, extra
        /// info, a delivery option, or a weight above zero. With a null Stop the lifted comparison
        /// null &gt; 0 is false, so weight does not count.
        /// </summary>
        public bool HasInfo => !(string.IsNullOrEmpty(ConsumerInformationText) && string.IsNullOrEmpty(Stop?.PickupDelivery.HaulierComment) && string.IsNullOrEmpty(Stop?.PickupDelivery.ExtraInfo) && string.IsNullOrEmpty(Stop?.PickupDelivery.ConsumerDetails.DeliveryOption) && !(Stop?.PickupDelivery.Weight > 0));

        private ObservableCollection<string> _photoUrls;
        /// <summary>
        /// Setter raises HasPhoto as well, since that value is derived from this collection and is
        /// not raised on its own.
        /// </summary>
        public ObservableCollection<string> PhotoUrls
        {
            get => _photoUrls;
            set
            {
                if (Equals(PhotoUrls, value))
                    return;

                _photoUrls = value;
                OnPropertyChanged(nameof(HasPhoto));
                OnPropertyChanged();
            }
        }

        public bool HasPhoto => PhotoUrls?.Count > 0;

        /// <summary>
        /// For stops that are neither delivering nor loading this returns true, which makes
        /// TryAutoNavigationAsync return early and lets ValidateSignature pass for such stops.
        /// </summary>
        public bool HasSignature
        {
            get
            {
                return (Stop.GetStopAction()) switch
                {
                    "delivering" => !string.IsNullOrEmpty(Stop.PickupDelivery.ProofOfDelivery.Signature?.Url),
                    "loading" => !string.IsNullOrEmpty(Stop.PickupDelivery.ProofOfPickup.Signature?.Url),
                    _ => true,
                };
            }
        }

        /// <summary>
        /// The comment already held in the stop's proof data, not the driver's new input;
        /// SetStopStatus copies it into DriverComment as the starting text.
        /// </summary>
        public string Comment
        {
            get
            {
                return (Stop.GetStopAction()) switch
                {
                    "delivering" => Stop.PickupDelivery.ProofOfDelivery.Comment,
                    "loading" => Stop.PickupDelivery.ProofOfPickup.Comment,
                    _ => string.Empty,
                };
            }
        }

        public bool LoadingStop => Stop.GetStopAction() == "loading";

        public bool DeliveringStop => Stop.GetStopAction() == "delivering";

        private string _driverComment;

        /// <summary>
        /// Private working value sent with SaveCurrentStop; SetStopStatus builds it and
        /// LoadedDeliveryAsync clears it for each new stop.
        /// </summary>
        private string DriverComment
        {
            get => _driverComment;
            set
            {
                if (string.Equals(_driverComment, value, StringComparison.Ordinal))
                    return;

                _driverComment = value;
                OnPropertyChanged();
            }
        }

        private string _tag;
        /// <summary>
        /// Sub status tag chosen in SetStopStatus, sent along with the save.
        /// </summary>
        private string Tag
        {
            get => _tag;
            set
            {
                if (string.Equals(_tag, value, StringComparison.Ordinal))
                    return;

                _tag = value;
                OnPropertyChanged();
            }
        }

        private string _status;

        /// <summary>
        /// Status code chosen in SetStopStatus; after a successful save it is also written to
        /// Stop.Status.
        /// </summary>
        private string Status
        {
            get => _status;
            set
            {
                if (string.Equals(_status, value, StringComparison.Ordinal))
                    return;

                _status = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Scanning is needed only while parcels remain unscanned: when delivering, if Scanned does
        /// not ContainsAll of Loaded; when loading, if Loaded does not ContainsAll of Planned. A
        /// skip setting or the ScanData.Override flag turns it off.
        /// </summary>
        public bool IsScanningNecessary
        {
            get
            {
                if (SettingsHelper.SkipParcelScan(Stop) || Stop.PickupDelivery.ScanData.Override)
                    return false;

                return (Stop.GetStopAction()) switch
                {
                    "delivering" => !Stop.PickupDelivery.ScanData.Scanned.ContainsAll(Stop.PickupDelivery.ScanData.Loaded),
                    "loading" => !Stop.PickupDelivery.ScanData.Loaded.ContainsAll(Stop.PickupDelivery.ScanData.Planned),
                    _ => false,
                };
            }
        }

        public bool IsScanningEnabled => !SettingsHelper.SkipParcelScan(Stop);


        /// <summary>
        /// Built anew on each read, so the bound list is replaced each time ParcelSummary is
        /// raised; stops that are neither delivering nor loading fall back to the delivery summary.
        /// </summary>
        public ObservableRangeCollection<ParcelSummary> ParcelSummary
        {
            get
            {
                return (Stop.GetStopAction()) switch
                {
                    "delivering" => GetDeliveryParcelSummary(),
                    "loading" => GetPickupParcelSummary(),
                    _ => GetDeliveryParcelSummary(),
                };
            }
        }

        public SignatureViewModel SignatureViewModel { get; }
        public PhotoViewModel PhotoViewModel { get; }

        public IAsyncCommand ScanCommand { get; }
        public IAsyncCommand SaveCommand { get; }
        public IAsyncCommand TakeSignatureCommand { get; }
        public IAsyncCommand OpenMessagesCommand { get; }
        public IAsyncCommand CallConsumerCommand { get; }
        public IAsyncCommand RefreshCommand { get; }
        public IAsyncCommand OpenPickupScanningCommand { get; }
        public IAsyncCommand OpenTrackedItemsCommand { get; }

        public IAsyncCommand OpenDrivingListCommand { get; }

        /// <summary>
        /// The three subscriptions tie later saves in other views back to this screen; the scan and
        /// tracked-item events are reached through the type name, so they are static events shared
        /// by all instances.
        /// </summary>
        public StopViewModel(StopService stopService, DialogService dialogService, SignatureViewModel signatureViewModel, PhotoViewModel photoViewModel, LocationTracker locationTracker, UserStore userStore, LogFileService loggingService, SettingsHelper settings, IBackgroundServiceHelper backgroundServiceHelper) : base(userStore, stopService, dialogService, settings)
        {
            _loggingService = loggingService;
            _stopService = stopService;
            _dialogService = dialogService;
            SignatureViewModel = signatureViewModel;
            PhotoViewModel = photoViewModel;
            _locationTracker = locationTracker;
            _backgroundServiceHelper = backgroundServiceHelper;
            SaveCommand = new AsyncCommand(SaveAsync);
            TakeSignatureCommand = new AsyncCommand(OpenSignatureAsync);
            OpenMessagesCommand = new AsyncCommand(OpenMessagesAsync);
            CallConsumerCommand = new AsyncCommand(CallConsumerAsync);
            ScanCommand = new AsyncCommand(OpenScanViewAsync);
            RefreshCommand = new AsyncCommand(RefreshStopAsync);
            OpenPickupScanningCommand = new AsyncCommand(OpenPickupScanningAsync);
            OpenTrackedItemsCommand = new AsyncCommand(OpenTrackedItemsAsync);
            OpenDrivingListCommand = new AsyncCommand(OpenDrivingListView);
            PhotoViewModel.PhotoUrlsUpdated += OnPhotoUrlsUpdated;
            StopScanViewModel.ReleaseScanningSaved += OnReleaseScanningSaved;
            TrackedItemsViewModel.TrackedItemsSaved += OnTrackedItemsSaved;
        }

        /// <summary>
        /// Leaves services, commands and child view models unset; members that use them work only
        /// with the other constructor.
        /// </summary>
        public StopViewModel()
        {
        }

        /// <summary>
        /// Entry point each time a stop is shown, and called again by ContinueOrCompleteRouteAsync
        /// for the next stop. Per-stop state is cleared before the null check, so nothing from the
        /// previous stop carries over even when the page is popped.
        /// </summary>
        public async Task LoadedDeliveryAsync()
        {
            _logger.Trace("Begin open delivery {id}", Stop?.Id);
            IsSaveEnabled = false;
            _stopMessages.Clear();
            Tag = string.Empty;
            Status = string.Empty;
            DriverComment = string.Empty;

            TrackEvent("Open Stop");
            if (Stop == null)
            {
                await PopAsync();
                return;
            }

            // Photos come from the proof matching the stop action; any other action gets an empty
            // list, so PhotoUrls is never null after this point.
            List<string> photoUrls = _stopService.CurrentStop?.GetStopAction() switch
            {
                "delivering" => _stopService.CurrentStop.PickupDelivery.ProofOfDelivery.PhotoUrls,
                "loading" => _stopService.CurrentStop.PickupDelivery.ProofOfPickup.PhotoUrls,
                _ => new List<string>(),
            };

            SetPhotoUrlsForUi(photoUrls);

            // Save is enabled only after state and photos are set up, so an early tap during
            // loading is ignored by SaveAsync.
            IsSaveEnabled = true;
            SignatureViewModel.ConsumerName = string.Empty;
            // The returned task is not awaited here, so messages load alongside the rest of this
            // method, and CheckMessagesAsync raises its own properties when done.
            CheckMessagesAsync();
            SettingsHelper.LoadStatusOptions(Stop.PickupDelivery.CustomerDetails.Id);
            RefreshProperties();
            await TryAutoNavigationAsync();
            _logger.Trace("End open delivery");
        }

        /// <summary>
        /// Raises every name the page binds to. nameof on a member chain yields only its last
        /// identifier, so names such as "Loaded", "IsLate" or "TrackedItems" are raised on this
        /// view model, not on the Stop object.
        /// </summary>
        public void RefreshProperties()
        {
            _logger.Info("Refreshing properties for {model}", nameof(StopViewModel));
            OnPropertyChanged(nameof(Stop));
            OnPropertyChanged(nameof(HasManyPhoneNumbers));
            OnPropertyChanged(nameof(IsScanningNecessary));
            OnPropertyChanged(nameof(IsScanningEnabled));
            OnPropertyChanged(nameof(HasMessages));
            OnPropertyChanged(nameof(UnreadMessageCount));
            OnPropertyChanged(nameof(Stop.PickupDelivery.ScanData.Loaded));
            OnPropertyChanged(nameof(ParcelSummary));
            OnPropertyChanged(nameof(HasConsumerComment));
            OnPropertyChanged(nameof(HasConsumerDeliveryOption));
            OnPropertyChanged(nameof(ConsumerDeliveryOption));
            OnPropertyChanged(nameof(IsSaveEnabled));
            OnPropertyChanged(nameof(HasPickup));
            OnPropertyChanged(nameof(RequireTrackedItems));
            OnPropertyChanged(nameof(HasRegisteredTrackedItems));
            OnPropertyChanged(nameof(ConsumerInformationText));
            OnPropertyChanged(nameof(HasInfo));
            OnPropertyChanged(nameof(Stop.EstimatedTimeLocal));
            OnPropertyChanged(nameof(Stop.EstimatedTimeAdjustedLocal));
            OnPropertyChanged(nameof(Stop.IsLate));
            OnPropertyChanged(nameof(Stop.IsEarly));
            OnPropertyChanged(nameof(Stop.MinutesLate));
            OnPropertyChanged(nameof(Stop.MinutesEarly));
            OnPropertyChanged(nameof(Stop.IsWithinTimeWindowStart));
            OnPropertyChanged(nameof(Stop.PickupDelivery.TrackedItems));
            OnPropertyChanged(nameof(PhotoUrls));
            OnPropertyChanged(nameof(HasPhoto));
            OnPropertyChanged(nameof(DeliveringStop));
            OnPropertyChanged(nameof(LoadingStop));
            OnPropertyChanged(nameof(HasSignature));
            OnPropertyChanged(nameof(Comment));
        }

        public async Task RefreshMessagesAsync()
        {
            await CheckMessagesAsync();
        }

        /// <summary>
        /// A null result keeps the current list, while a non-null result replaces it completely.
        /// Property changes and MessagesUpdated are raised on the main thread, and only when at
        /// least one message exists.
        /// </summary>
        public async Task CheckMessagesAsync()
        {
            _logger.Info("Begin get messages for delivery {id} on route {routenumber}", Stop?.Id, _stopService.CurrentRoute?.RouteNumber);

            try
            {
                _logger.Info("Fetching messages");
                var messages = await _stopService.GetStopMessages();

                if (messages != null)
                {
                    _logger.Info("Adding messages to app state and clearing old messages from state");
                    _stopMessages.Clear();
                    _stopMessages.AddRange(messages);
                }

                if (HasMessages)
                {
                    MainThread.BeginInvokeOnMainThread(() =>
                    {
                        OnPropertyChanged(nameof(HasMessages));
                        OnPropertyChanged(nameof(UnreadMessageCount));

                        MessagesUpdated?.Invoke(this, EventArgs.Empty);
                    });
                }
            }
            catch (Exception ex)
            {
                // A NotFound answer from the API is not shown to the driver; any other failure
                // gives a toast. Every failure is logged as a warning.
                if (!(ex is ApiException ape) || ape.StatusCode != HttpStatusCode.NotFound)
                {
                    _logger.Info(ex, "No messages found");
                    _dialogService.ShowToast(AppTranslations.Delivery_MessageFetchError, false);
                }
                _logger.Warn(ex, "Failed fetching messages for delivery {id} on route {routeNumber}", Stop?.Id, _stopService.CurrentRoute?.RouteNumber);
            }
        }

        /// <summary>
        /// When pulling down the page to "reload" the stop
        /// </summary>
        public async Task RefreshStopAsync()
        {
            TrackEvent("Refresh Stop", new Dictionary<string, string> {
                { "StopId", Stop.Id } });

            // IsRefreshing drives the pull-to-refresh indicator; it is reset only after the stop,
            // its messages and all properties have been refreshed.
            IsRefreshing = true;
            await _stopService.RefreshStopAsync();
            await CheckMessagesAsync();
            RefreshProperties();
            IsRefreshing = false;
        }

        private async Task TryAutoNavigationAsync()
        {
            _logger.Trace("Begin try auto navigation");

            // Don't navigate if the stop is already signed
            if (HasSignature)
                return;

            // Distance is measured to the delivery address for "delivery" service and to the
            // pickup address for "pickup"; any other type uses the delivery address.
            double currentDistance = await _locationTracker.CurrentDistanceFromAsync(Stop.PickupDelivery.ServiceType switch
            {
                "delivery" => new Location(Stop.PickupDelivery.DeliveryAddress.Latitude, Stop.PickupDelivery.DeliveryAddress.Longitude),
                "pickup" => new Location(Stop.PickupDelivery.PickupAddress.Latitude, Stop.PickupDelivery.PickupAddress.Longitude),
                _ => new Location(Stop.PickupDelivery.DeliveryAddress.Latitude, Stop.PickupDelivery.DeliveryAddress.Longitude),
            });

            // Don't navigate if we're already close to the stop
            if (currentDistance <= 100)
                return;

            if (await _dialogService.ConfirmAsync(AppTranslations.Stop_Navigation, AppTranslations.Delivery_NavigationStart))
            {
                TrackEvent("Start Automatic Navigation", new Dictionary<string, string> {
                    { "StopId", Stop.Id } });

                await OpenDirectionsAsync();
            }
        }

        /// <summary>
        /// Chooses coordinates by service type, as TryAutoNavigationAsync does, then tries the
        /// external maps URL scheme before falling back to the platform map.
        /// </summary>
        public async Task OpenDirectionsAsync()
        {
            _logger.Trace("Opening map");
            var options = new MapLaunchOptions { NavigationMode = NavigationMode.Driving };
            var coordinates = Stop.PickupDelivery.ServiceType switch
            {
                "delivery" => (Stop.PickupDelivery.DeliveryAddress.Latitude, Stop.PickupDelivery.DeliveryAddress.Longitude),
                "pickup" => (Stop.PickupDelivery.PickupAddress.Latitude, Stop.PickupDelivery.PickupAddress.Longitude),
                _ => (Stop.PickupDelivery.DeliveryAddress.Latitude, Stop.PickupDelivery.DeliveryAddress.Longitude),
            };

            TrackEvent("Start Navigation", new Dictionary<string, string> {
                { "StopId", Stop.Id } });

            try
            {
                // When an app answers the comgooglemaps scheme it gets a URL with an empty start,
                // which means the current position, and the stop as destination. Otherwise, or if
                // launching throws, the Xamarin.Essentials map opens in driving mode.
                var googleMapsInstalled = await Launcher.CanOpenAsync("comgooglemaps://");
                // ToString uses the current culture, so in comma-decimal cultures 59,91 becomes
                // 59.91 after Replace, keeping the URL parseable.
                if (googleMapsInstalled)
                    await Launcher.OpenAsync($"comgooglemaps://?saddr=&daddr={(coordinates.Latitude).ToString().Replace(',', '.')},{(coordinates.Longitude).ToString().Replace(',', '.')}");
                else
                    await Xamarin.Essentials.Map.OpenAsync(new Location(coordinates.Latitude, coordinates.Longitude), options);
            }
            catch
            {
                await Xamarin.Essentials.Map.OpenAsync(new Location(coordinates.Latitude, coordinates.Longitude), options);
            }
        }

        private async Task OpenScanViewAsync()
        {
            _logger.Trace("Begin open scan view for stop {id}", Stop?.Id);

            try
            {
                // UseScanningUnit picks the keyboard-wedge view, a shared instance, over a new
                // camera view for each scan.
                if (UseScanningUnit)
                {
                    TrackEvent("Scan Parcels Scanning Unit", new Dictionary<string, string> {
                        { "StopId", Stop.Id } });

                    await PushModalAsync(StopScanWithKeyboardWedgeView.Instance);
                }
                else
                {
                    TrackEvent("Scan Parcels Camera", new Dictionary<string, string> {
                        { "StopId", Stop.Id } });
                    
                    await PushModalAsync(new StopScanView());
                }

                // Raised again after the modal push returns, so scan results made in that view
                // appear in the summary and in IsScanningNecessary.
                RefreshProperties();
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Failed open scan view for stop {id}", Stop?.Id);
                Crashes.TrackError(ex);
                _dialogService.ShowToast(AppTranslations.Delivery_ScanningOpenError, false);
            }
            _logger.Trace("End open scan view");
        }

        /// <summary>
        /// Runs SetStopStatus, a location fix, the save call, the completion events and then route
        /// continuation, in that order. Every path that stops before the end sets IsSaveEnabled
        /// back to true, except the null-Stop path, which goes straight to route continuation.
        /// </summary>
        private async Task SaveAsync()
        {
            _logger.Trace("Begin save stop {stopId}", Stop?.Id);

            TrackEvent("Save Stop", new Dictionary<string, string> {
                { "StopId", Stop?.Id } });

            // Client scoped after tap to avoid multiple sumbissions
            if (!IsSaveEnabled)
                return;

            IsSaveEnabled = false;

            // Complete route if stop missing in state
            if (Stop == null)
            {
                await ContinueOrCompleteRouteAsync();
                return;
            }

            // Validate and set status of the stop
            if (!await SetStopStatus(Stop))
            {
                IsSaveEnabled = true;
                OnPropertyChanged(nameof(IsSaveEnabled));
                return;
            }

            _dialogService.ShowLoading(AppTranslations.Delivery_UpdateLoading);
            // A location fix is required for the save; a null result aborts with an alert instead
            // of saving without one.
            var location = await _locationTracker.GetCurrentLocationAsync(GeolocationAccuracy.Best);

            // Notify the driver that location services needs to be enabled to perform the update
            if (location is null)
            {
                await _dialogService.ShowAlertAsync(AppTranslations.Delivery_Enable_Location_Error);
                _dialogService.HideLoading();
                IsSaveEnabled = true;
                OnPropertyChanged(nameof(IsSaveEnabled));
                return;
            }

            // Attempt to save the stop
            try
            {
                // Status is copied onto the local stop only after the service call succeeds, so a
                // failed save leaves Stop.Status unchanged.
                await _stopService.SaveCurrentStop(location, DriverComment, Tag, Status);
                Stop.Status = Status;
            }
            catch (Exception ex)
            {
                _dialogService.HideLoading();
                IsSaveEnabled = true;
                OnPropertyChanged(nameof(IsSaveEnabled));
                Crashes.TrackError(ex);
                _logger.Warn(ex, "Failed saving stop {id}", Stop?.Id);
                TrackEvent("Save Stop Failed", new Dictionary<string, string> {
                    { "StopId", Stop.Id } });

                await _dialogService.ShowAlertAsync(AppTranslations.Delivery_UpdateError);
                return;
            }

            _dialogService.HideLoading();

            // IsSuccessful is read after Status was set, so it reflects the status just chosen;
            // both outcomes vibrate for 200 milliseconds but raise different events.
            if (Stop.IsSuccessful)
            {
                CompletionSucceeded?.Invoke(this, EventArgs.Empty);
                Vibration.Vibrate(200);
            }
            else
            {
                CompletionFailed?.Invoke(this, EventArgs.Empty);
                Vibration.Vibrate(200);
            }

            IsSaveEnabled = true;
            OnPropertyChanged(nameof(IsSaveEnabled));

            await ContinueOrCompleteRouteAsync();
            _logger.Trace("End save stop");
        }

        /// <summary>
        /// Set the stop status
        /// </summary>
        /// <returns>True if status is selected</returns>
        private async Task<bool> SetStopStatus(Stop stop)
        {
            _logger.Trace("Setting stop status");

            // Pick language for displayed text
            string languageCode = StatusOptions.SupportedLanguages().Contains(AppTranslations.Culture.TwoLetterISOLanguageName) ? AppTranslations.Culture.TwoLetterISOLanguageName : "en";

            var statusOptions = SettingsHelper.StatusOptions(stop);

            string selectedStatusText = await _dialogService.ActionSheetAsync(AppTranslations.Delivery_SelectedChoice, statusOptions.SelectMany(d => d.Texts.Where(t => t.LanguageCode == languageCode).Select(x => x.DisplayText)).ToArray());
            // Matching by display text checks texts in every language and takes the first status
            // that matches, so two statuses sharing one text resolve to the earlier one. A cancel
            // result matches none and gives null.
            var selectedStatus = statusOptions.FirstOrDefault(x => x.Texts.Any(t => t.DisplayText == selectedStatusText));

            // Simulated "back"
            if (selectedStatus == null)
                return false;

            // Prevent completion if the choice is not a complete choice
            var serviceCompleted = stop.GetStopAction() switch
            {
                "delivering" => selectedStatus.Status == "delivered" || selectedStatus.Status == "issue",
                "loading" => selectedStatus.Status == "loaded" || selectedStatus.Status == "loadedissue",
                _ => false,
            };
            if (!await CanCompleteStopAsync(serviceCompleted))
                return false;

            Status = selectedStatus.Status;
            // Existing parcel comment from state
            DriverComment = Comment;

            // If no sub status was found, return the selected status
            if (selectedStatus.SubStatuses == null || selectedStatus.SubStatuses?.Count == 0)
                return true;

            SubStatus subStatus;

            // No other choice, select available sub status
            if (selectedStatus.SubStatuses?.Count == 1)
            {
                subStatus = selectedStatus.SubStatuses.First();
            }
            // Multiple choices, show choices to driver
            else
            {
                // Built the same way as the status sheet, with the same language filter and
                // first-match lookup by display text.
                string selectedSubStatusText = await _dialogService.ActionSheetAsync(AppTranslations.Delivery_ChoiceReason, selectedStatus.SubStatuses?.SelectMany(d => d.Texts.Where(t => t.LanguageCode == languageCode).Select(x => x.DisplayText)).ToArray());
                subStatus = selectedStatus.SubStatuses?.FirstOrDefault(x => x.Texts.Any(t => t.DisplayText == selectedSubStatusText));

                // Simulated "back"
                if (subStatus == null)
                    return false;
            }

            // Ensure that driver provides any required comment when sub status requires input, such as for parcel is damaged etc
            if (subStatus.RequireUserInput)
            {
                string input = await _dialogService.PromptAsync(AppTranslations.Delivery_ChoiceComment);
                // New input goes first, joined to any existing comment: input "dented" with
                // existing "left at door" gives "dented, left at door". If both are empty the
                // method returns false.
                DriverComment = (string.IsNullOrEmpty(DriverComment)) ? input : string.Join(", ", input, DriverComment);
                if (string.IsNullOrEmpty(DriverComment))
                    return false;
            }

            // Track sub status of the user selections for later processing by the backoffice
            Tag = subStatus.Tag;

            return true;
        }

        /// <summary>
        /// Each check runs only if all earlier ones passed, so the driver sees at most one failure
        /// and the dialogs come in a fixed order: scanning, signature, photo, unread messages, time
        /// window, distance, tracked items.
        /// </summary>
        private async Task<bool> CanCompleteStopAsync(bool serviceCompleted)
        {
            var scanning = await ValidateScanningAsync(serviceCompleted);
            var signature = scanning && ValidateSignature(serviceCompleted);
            var photo = signature && ValidatePhoto();
            var driverReadMessages = photo && await ValidateDriverReadAllMessagesAsync();
            var timeWindow = driverReadMessages && await ValidateStopTimeWindowAsync();
            var distance = timeWindow && await ValidateDeliveryDistanceAsync();
            var trackedItems = distance && ValidateTrackedItems(serviceCompleted);
            
            return trackedItems;
        }

        private async Task<bool> ValidateDeliveryDistanceAsync()
        {
            // Unlike navigation, the target here is chosen by stop action: the pickup address when
            // loading, otherwise the delivery address.
            var currentDistance = await _locationTracker.CurrentDistanceFromAsync(Stop.GetStopAction() switch
            {
                "delivering" => new Location(Stop.PickupDelivery.DeliveryAddress.Latitude, Stop.PickupDelivery.DeliveryAddress.Longitude),
                "loading" => new Location(Stop.PickupDelivery.PickupAddress.Latitude, Stop.PickupDelivery.PickupAddress.Longitude),
                _ => new Location(Stop.PickupDelivery.DeliveryAddress.Latitude, Stop.PickupDelivery.DeliveryAddress.Longitude),
            });

            if (currentDistance >= MAX_DISTANCE_WARNING_METERS)
            {
                // The analytics call is wrapped on its own so a failure there cannot stop the
                // confirmation prompt that follows.
                try
                {
                    TrackEvent("Complete Stop Outside Destination Warning", new Dictionary<string, string> {
                        { "StopId", Stop.Id},
                        { "Distance", Math.Round(currentDistance, 2).ToString() } });
                }
                catch { /* If this fails we don't really need to continue */ }
                if (!await _dialogService.ConfirmAsync(AppTranslations.Delivery_Warning, AppTranslations.Stop_LocationWarningConfirm))
                    return false;
            }

            return true;
        }

        private async Task<bool> ValidateStopTimeWindowAsync()
        {
            // Positive when now is after the window start. With a start at 10:00:00 and now
            // 09:59:00, TotalSeconds is -60, which is at or below -30, so the driver must confirm;
            // declining returns false and logs an event.
            var timeSpan = DateTime.Now.Subtract(Stop.TimeWindowStartLocal);

            if (timeSpan.TotalSeconds <= EARLY_DELIVERY_THRESHOLD_WARNING && !await _dialogService.ConfirmAsync(AppTranslations.Delivery_Note, AppTranslations.Stop_TimeWindowWarningConfirm))
            {
                TrackEvent("Completed before timewindow opened.", new Dictionary<string, string> { { "StopId", Stop.Id } });
                return false;
            }

            return true;
        }

        private async Task<bool> ValidateDriverReadAllMessagesAsync()
        {
            // Passes when nothing is unread, or when the driver confirms going on anyway.
            return UnreadMessageCount <= 0 || await _dialogService.ConfirmAsync(AppTranslations.Delivery_Note, AppTranslations.Delivery_UnreadConfirm);
        }

        /// <summary>
        /// A settings skip passes at once. Otherwise a completed service needs at least one of
        /// signature, photo or existing comment; a stop not completed always passes.
        /// </summary>
        private bool ValidateSignature(bool serviceCompleted)
        {
            if(SettingsHelper.SkipSignature(Stop))
                return true;
            if (serviceCompleted && !HasSignature && !HasPhoto && string.IsNullOrEmpty(Comment))
            {
                _dialogService.ShowToast(AppTranslations.Stop_MissingSignatureError, false);
                return false;
            }

            return true;
        }

        private bool ValidatePhoto()
        {
            // Unlike the signature check this does not depend on completion: when photos are
            // required, a photo or an existing comment must be present.
            if (SettingsHelper.RequirePhoto(Stop) && !HasPhoto && string.IsNullOrEmpty(Comment))
            {
                _dialogService.ShowToast(AppTranslations.Stop_ImageRequired, false);
                return false;
            }

            return true;
        }

        private bool ValidateTrackedItems(bool serviceCompleted)
        {
            // Only a completed service for a stop with tracked items needs at least one item with
            // an incoming or outgoing count.
            if (serviceCompleted && SettingsHelper.HasTrackedItems(Stop) && !HasRegisteredTrackedItems)
            {
                _dialogService.ShowToast(AppTranslations.Delivery_TrackedItemsRequired, false);
                return false;
            }

            return true;
        }

        private async Task<bool> ValidateScanningAsync(bool serviceCompleted)
        {
            // Asks only when scanning is enabled, parcels remain unscanned and the service
            // completes; a confirmation lets the save go on without full scanning.
            var requireScanning = IsScanningEnabled && IsScanningNecessary && serviceCompleted;

            if (requireScanning && !await _dialogService.ConfirmAsync(AppTranslations.Delivery_Note, AppTranslations.Delivery_NotScannedConfirm))
                return false;

            return true;
        }

        /// <summary>
        /// This purpose of this method is to simplify the workflow of the driver. If the driver have more stops on the route, load the next stop.
        /// </summary>
        private async Task ContinueOrCompleteRouteAsync()
        {
            _logger.Trace("Begin Continue Or CompleteRoute");

            _dialogService.ShowLoading("");

            // With guided driving, the next in-progress stop is loaded and opened after a short
            // delay; when none is left, the background service is stopped and the route-completed
            // page replaces the main page after four seconds. Outside guided driving, the next
            // stop opens only if the service is still at a drop-off, otherwise the shared driving
            // list is shown.
            if (SettingsHelper.GuidedDriving)
            {
                await _stopService.GetNextInProgress();
                if (_stopService.CurrentStop != null)
                {
                    await Task.Delay(250);
                    // Recursion into LoadedDeliveryAsync resets state for the new stop, and may
                    // offer navigation again, before the loading dialog is hidden below.
                    await LoadedDeliveryAsync();
                }
                else
                {
                    await Task.Delay(4000);
                    _backgroundServiceHelper.Stop();
                    TrackEvent("Route Completed", new Dictionary<string, string> { { "RouteNumber", _stopService.CurrentRoute?.RouteNumber } });
                    SetFullScreenMainPage(new RouteCompletedView());
                }

            }
            else if (_stopService.AtDropOff)
            {
                await _stopService.GetNextInProgress();
                if (_stopService.AtDropOff)
                {
                    await LoadedDeliveryAsync();
                }
                else
                {
                    await PushModalAsync(DrivingList.Instance);
                }
            }
            else
            {
                await PushModalAsync(DrivingList.Instance);
            }

            _dialogService.HideLoading();
            _logger.Trace("End Continue Or CompleteRoute");
        }

        private async Task OpenSignatureAsync()
        {
            // The signature view is not opened while the messages view is open (pushed, not modal)
            // or a signature view is already on the modal stack.
            var messagesOrSignatureOpen = Navigation.NavigationStack.Any(x => x.GetType() == typeof(StopMessagesView))
                || Navigation.ModalStack.OfType<NavigationPage>().Any(x => x.RootPage is SignatureView);

            if (!messagesOrSignatureOpen)
                await PushModalAsync(new SignatureView(SignatureViewModel));
        }

        private async Task OpenPickupScanningAsync()
        {
            // Chooses the keyboard-wedge or camera pickup scanner, the same switch used for parcel
            // scanning.
            if (UseScanningUnit)
            {
                TrackEvent("Scan Pickups Scanning Unit");
                await PushModalAsync(new PickupTagScanWithKeyboardWedgeView());
            }
            else
            {
                TrackEvent("Scan Pickups Camera");
                await PushModalAsync(new PickupTagScanView());
            }
        }

        private async Task OpenTrackedItemsAsync()
        {
            await PushModalAsync(new TrackedItemsView());
        }

        private async Task OpenMessagesAsync()
        {
            _logger.Info("Open messages");
            if (HasMessages)
            {
                // Messages open as a pushed page, not a modal, so the check is on the navigation
                // stack; a second tap while it is open does nothing.
                var messageViewAleadyOpen = Navigation.NavigationStack.Any(x => x.GetType() == typeof(StopMessagesView));

                if (!messageViewAleadyOpen)
                {
                    TrackEvent("Open Messages", new Dictionary<string, string> {
                        { "StopId", Stop.Id } });

                    await PushAsync(new StopMessagesView(Stop, _stopMessages));
                }
            }
        }

        private async Task CallConsumerAsync()
        {
            try
            {
                _logger.Trace("Begin calling consumer for stop {id}", Stop?.Id);
                TrackEvent("Call Consumer", new Dictionary<string, string> {
                    { "StopId", Stop.Id } });

                // With only a primary number it dials right away; otherwise primary and extra
                // numbers are offered in that order, and a result equal to Delivery_CallCancel
                // dials nothing.
                if (!HasManyPhoneNumbers)
                {
                    _logger.Info("Calling {consumerPhoneNumber}", Stop?.PickupDelivery.ConsumerDetails.PhoneNumber);
                    PhoneDialer.Open(Stop.PickupDelivery.ConsumerDetails.PhoneNumber);
                }
                else
                {
                    List<string> contacts = new List<string>() { Stop.PickupDelivery.ConsumerDetails.PhoneNumber };
                    contacts.AddRange(Stop.PickupDelivery.ConsumerDetails.ExtraPhoneNumbers);

                    string selectedPhone = await _dialogService.ActionSheetAsync(AppTranslations.Delivery_Call, contacts.ToArray());

                    if (selectedPhone != AppTranslations.Delivery_CallCancel)
                    {
                        _logger.Info("Calling {consumerPhoneNumber}", Stop?.PickupDelivery.ConsumerDetails.PhoneNumber);
                        PhoneDialer.Open(selectedPhone);
                    }
                }
            }
            catch (Exception ex)
            {
                // Dialer failures are only logged; the driver sees no message.
                _logger.Warn(ex, "Failed to call consumer");
            }
            _logger.Trace("End calling consumer");
        }

        private async Task OpenDrivingListView()
        {
            await PushModalAsync(DrivingList.Instance);
        }

        private string GetDeliveryOptionTranslation(string consumerDeliveryOptionTag)
        {
            return consumerDeliveryOptionTag switch
            {
                "MeetOutside" => AppTranslations.DeliveryView_ConsumerDeliveryOption_MeetOutside,
                "RingOnDoor" => AppTranslations.DeliveryView_ConsumerDeliveryOption_RingOnDoor,
                "OutsideDoor" => AppTranslations.DeliveryView_ConsumerDeliveryOption_OutsideDoor,
                _ => string.Empty,
            };
        }

        /// <summary>
        /// Joins up to three parts, each ending in a space and skipped when blank: the consumer
        /// comment, a door code line, and a staircase line taken from the address matching the
        /// service type. Example: comment "Back door", door code "12" and staircase "B" give "Back
        /// door " + label ": 12 " + label " B ".
        /// </summary>
        private string CreateConsumerInformationText()
        {
            return (string.IsNullOrWhiteSpace(Stop.PickupDelivery.ConsumerDetails.Comment) ? string.Empty : Stop.PickupDelivery.ConsumerDetails.Comment + " ") +
                (string.IsNullOrWhiteSpace(Stop.PickupDelivery.ConsumerDetails.DoorCode) ? string.Empty : AppTranslations.common_Door_Code + ": " + Stop.PickupDelivery.ConsumerDetails.DoorCode + " ") +
                (Stop.PickupDelivery.ServiceType switch
                {
                    "delivery" => string.IsNullOrWhiteSpace(Stop.PickupDelivery.DeliveryAddress?.StairCaseNumber) ? string.Empty : AppTranslations.common_Staircase + " " + Stop.PickupDelivery.DeliveryAddress?.StairCaseNumber + " ",
                    "pickup" => string.IsNullOrWhiteSpace(Stop.PickupDelivery.PickupAddress?.StairCaseNumber) ? string.Empty : AppTranslations.common_Staircase + " " + Stop.PickupDelivery.PickupAddress?.StairCaseNumber + " ",
                    _ => string.Empty
                });

        }

        /// <summary>
        /// Works on a copy so the proof's list keeps its order; [a, b, c] is shown as c, b, a, so
        /// the newest photo comes first when photos are appended.
        /// </summary>
        private void SetPhotoUrlsForUi(List<string> photoUrls)
        {
            var photoUrlsCopy = photoUrls.ToList();
            photoUrlsCopy.Reverse();
            PhotoUrls = new ObservableCollection<string>(photoUrlsCopy);
        }

        /// <summary>
        /// Reloads photos from the proof matching the stop action and then raises every property,
        /// since HasPhoto also feeds the signature and photo checks.
        /// </summary>
        private void OnPhotoUrlsUpdated(object sender, EventArgs e)
        {
            if (Stop.GetStopAction() == "delivering")
                SetPhotoUrlsForUi(Stop.PickupDelivery.ProofOfDelivery.PhotoUrls);
            if (Stop.GetStopAction() == "loading")
                SetPhotoUrlsForUi(Stop.PickupDelivery.ProofOfPickup.PhotoUrls);

            RefreshProperties();
        }

        private void OnTrackedItemsSaved(object sender, EventArgs e)
        {
            // nameof yields "TrackedItems", raised on this view model together with the derived
            // flag used by ValidateTrackedItems.
            OnPropertyChanged(nameof(Stop.PickupDelivery.TrackedItems));
            OnPropertyChanged(nameof(HasRegisteredTrackedItems));
        }

        private void OnReleaseScanningSaved(object sender, EventArgs e)
        {
            RefreshProperties();
        }

        /// <summary>
        /// Lists each loaded parcel with whether it was scanned, then adds scanned codes not in
        /// Loaded with Added set. Example: Loaded [A, B] and Scanned [B, C] give A unscanned, B
        /// scanned, C added. The All check keeps a code scanned twice from being added twice.
        /// </summary>
        private ObservableRangeCollection<ParcelSummary> GetDeliveryParcelSummary()
        {
            ObservableRangeCollection<ParcelSummary> parcelSummaries = new ObservableRangeCollection<ParcelSummary>();

            if (Stop.PickupDelivery.ScanData == null)
                return parcelSummaries;

            foreach (var parcel in Stop.PickupDelivery.ScanData.Loaded)
            {
                parcelSummaries.Add(new ParcelSummary() { Code = parcel, Scanned = Stop.PickupDelivery.ScanData.Scanned.Contains(parcel) });
            }

            foreach (var parcel in Stop.PickupDelivery.ScanData.Scanned.Where(x => !Stop.PickupDelivery.ScanData.Loaded.Contains(x)))
            {
                if (parcelSummaries.All(x => x.Code != parcel))
                    parcelSummaries.Add(new ParcelSummary() { Code = parcel, Added = true });
            }

            return parcelSummaries;
        }

        /// <summary>
        /// Same shape for pickups, one step earlier in the chain: Planned codes marked by whether
        /// they are in Loaded, then loaded codes outside Planned added once each with Added set.
        /// </summary>
        private ObservableRangeCollection<ParcelSummary> GetPickupParcelSummary()
        {
            ObservableRangeCollection<ParcelSummary> parcelSummaries = new ObservableRangeCollection<ParcelSummary>();

            if (Stop.PickupDelivery.ScanData == null)
                return parcelSummaries;

            foreach (var parcel in Stop.PickupDelivery.ScanData.Planned)
            {
                parcelSummaries.Add(new ParcelSummary() { Code = parcel, Scanned = Stop.PickupDelivery.ScanData.Loaded.Contains(parcel) });
            }

            foreach (var parcel in Stop.PickupDelivery.ScanData.Loaded.Where(x => !Stop.PickupDelivery.ScanData.Planned.Contains(x)))
            {
                if (parcelSummaries.All(x => x.Code != parcel))
                    parcelSummaries.Add(new ParcelSummary() { Code = parcel, Added = true });
            }

            return parcelSummaries;
        }
    }
}
