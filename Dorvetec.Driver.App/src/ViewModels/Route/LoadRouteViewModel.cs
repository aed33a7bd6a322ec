/*
 * Drives the screen where a driver fetches the current route, loads it and starts it, reading
 * route and stop state from the shared StopService and exposing derived values for binding. Route
 * data arrives through GetRouteAsync, either from the refresh command or from a two-minute timer
 * set up by StartPollingForRouteChanges. None of the computed properties raise change
 * notifications on their own, so RaiseAllPropertiesChanged refreshes them after each fetch, load
 * or start. The next-state command moves an ASSIGNED route to loading and a LOADING route to
 * started, with scan checks, a location check and a start-date check in between. The
 * guided-driving, guided-scanning and scanning-unit settings choose which scanning, stop or
 * driving-list page opens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AsyncAwaitBestPractices.MVVM;
using MvvmHelpers;
using Dorvetec.Driver.App.Models;
using Dorvetec.Driver.App.Resx;
using Dorvetec.Driver.App.Services;
using Dorvetec.Driver.App.Services.Settings;
using Dorvetec.Driver.App.Services.Tracking;
using Dorvetec.Driver.App.Services.UI;
using Dorvetec.Driver.App.Views.Delivery;
using Dorvetec.Driver.App.Views.Route;
using Xamarin.Essentials;
using Xamarin.Forms;
namespace Dorvetec.Driver.App.ViewModels.Route
{
	public class LoadRouteViewModel : ViewModelBase
	{
		/// <summary>
		/// Holds the current route and stop list that most properties read through; the view model
		/// keeps no route state of its own.
		/// </summary>
		readonly StopService _stopService;
		readonly DialogService _dialogService;
		readonly LocationTracker _locationTracker;

		/// <summary>
		/// Raised by GetRouteAsync after each fetch that returns a route, before any navigation for
		/// an already started route.
		/// </summary>
		public event EventHandler RouteLoaded;

		public LoadRouteViewModel(StopService stopService, DialogService dialogService, UserStore userStore, SettingsHelper settingsHelper, LocationTracker locationTracker) : base(userStore, stopService, dialogService, settingsHelper)
		{
			_stopService = stopService;
			_dialogService = dialogService;
			_locationTracker = locationTracker;

			RouteToNextStateCommand = new AsyncCommand(execute: ExecuteRouteToNextStateCommand);
			RefreshRoutesCommand = new AsyncCommand(execute: () => GetRouteAsync());
			// The canExecute reads CanContinueScanning, so the button state only changes when
			// RaiseCommandsCanExecuteChanged runs.
			ContinueScanningCommand = new AsyncCommand(execute: () => PushLoadScanningView(), canExecute: (_) => CanContinueScanning);
		}

		/// <summary>
		/// Only the base class's default setup runs; services and commands stay null, so members
		/// that read them need the other constructor.
		/// </summary>
		public LoadRouteViewModel()
		{
		}

		#region PROPERTIES
		public Models.Route Route => _stopService.CurrentRoute;
		public ObservableRangeCollection<Stop> Stops => _stopService.Stops;
		/// <summary>
		/// Filtered into a new list on every read, so each property built on it walks the whole
		/// stop list again.
		/// </summary>
		public List<Stop> Deliveries => Stops.Where(x => x.IsDelivery).ToList();
		bool isGettingRoute;
		public bool IsGettingRoute
		{
			get { return isGettingRoute; }
			set
			{
				if (isGettingRoute == value)
				{
					return;
				}

				isGettingRoute = value;
				// IsRefreshEnabled is computed from this flag, so its binding is notified as well.
				OnPropertyChanged(nameof(IsRefreshEnabled));
				OnPropertyChanged(nameof(IsGettingRoute));
			}
		}
		bool isRefreshing;
		public bool IsRefreshing
		{
			get { return isRefreshing; }
			set
			{
				if (isRefreshing == value)
				{
					return;
				}

				isRefreshing = value;
				OnPropertyChanged(nameof(IsRefreshing));
			}
		}

		public bool IsRouteVisible => Route != null && TotalStops > 0;

		public int TotalStops => Stops.Count;

		/// <summary>
		/// The exact negation of IsRouteVisible: a route with no stops still counts as waiting.
		/// </summary>
		public bool IsWaitingForRoute => Route == null || TotalStops == 0;
		public bool IsRefreshEnabled => !IsGettingRoute && IsWaitingForRoute;
		/// <summary>
		/// IsRouteVisible is checked first, so Route is known to be non-null before NextCommandText
		/// is read.
		/// </summary>
		public bool IsCommandEnabled => IsRouteVisible && !string.IsNullOrEmpty(Route.NextCommandText);

		bool isLoadingRoute;
		public bool IsLoadingRoute
		{
			get { return isLoadingRoute; }
			set
			{
				if (isLoadingRoute == value)
				{
					return;
				}

				isLoadingRoute = value;
				OnPropertyChanged(nameof(IsLoadingRoute));
			}
		}
		bool isStartingRoute;
		public bool IsStartingRoute
		{
			get { return isStartingRoute; }
			set
			{
				if (isStartingRoute == value)
				{
					return;
				}

				isStartingRoute = value;
				OnPropertyChanged(nameof(IsStartingRoute));
			}
		}
		bool isRefreshingDeliveries;
		public bool IsRefreshingDeliveries
		{
			get { return isRefreshingDeliveries; }
			set
			{
				if (isRefreshingDeliveries == value)
				{
					return;
				}

				isRefreshingDeliveries = value;
				OnPropertyChanged(nameof(IsRefreshingDeliveries));
			}
		}
		/// <summary>
		/// A delivery with no scan data or no planned list contributes null, which Sum skips;
		/// planned counts 3, null and 2 give 5, and all nulls give 0.
		/// </summary>
		public int? TotalPlannedParcels => Deliveries.Select(x => x.PickupDelivery.ScanData?.Planned?.Count).Sum();
		/// <summary>
		/// Only a positive total shows the parcel count, so a total of zero hides it.
		/// </summary>
		public bool ShowTotalParcels => TotalPlannedParcels is int totalParcels && totalParcels > 0;

		public bool CanContinueScanning => CanGoBackToScanning();
		/// <summary>
		/// False while there is no route; the route page binds it before the first fetch.
		/// </summary>
		public bool ShowLoadRouteButtonOnly => Route?.NextCommandText == AppTranslations.RouteView_Load;
		/// <summary>
		/// Only delivery stops are weighed; other stops are left out of the sum.
		/// </summary>
		public double TotalWeight => Deliveries.Sum(x => x.PickupDelivery.Weight);
		#endregion

		#region COMMANDS
		public IAsyncCommand RouteToNextStateCommand { get; }
		public IAsyncCommand RefreshRoutesCommand { get; }
		public IAsyncCommand RefreshDeliveriesCommand { get; }
		public IAsyncCommand ContinueScanningCommand { get; }
		#endregion
		/// <summary>
		/// Latest estimated local time among all stops as hours and minutes; an empty stop list
		/// gives an empty string, and any exception while reading the stops is logged and also
		/// gives an empty string.
		/// </summary>
		public string LastDeliveryEta
		{
			get
			{
				try
				{
					if (Stops != null)
					{
						return Stops.Count switch
						{
							0 => "",
							_ => Stops.Select(x => x.EstimatedTimeLocal).Max()?.ToString("HH:mm")
						};
					}
				}
				catch (Exception e)
				{
					_logger.Warn(e, "This is propably OK since this prop is only informational and will update later on.");
				}
				return "";
			}
		}
		bool checkForRoute;
		public bool CheckForRoute
		{
			get { return checkForRoute; }
			set
			{
				if (checkForRoute == value)
				{
					return;
				}

				checkForRoute = value;
				OnPropertyChanged(nameof(CheckForRoute));
			}
		}
		/// <summary>
		/// Checking the flag first keeps a second call from starting a second timer while one is
		/// running.
		/// </summary>
		public void StartPollingForRouteChanges()
		{
			if (!CheckForRoute)
			{
				CheckForRoute = true;
				_logger.Info("starting polling for route changes");
				// The callback's return value decides whether the timer keeps firing, so setting
				// CheckForRoute to false stops polling at the next tick.
				Device.StartTimer(TimeSpan.FromMinutes(2), () =>
				{
					if (CheckForRoute)
					{
						// The fetch is posted to the main thread and not awaited, so the callback
						// returns at once. Overlapping fetches are dropped by the IsGettingRoute
						// guard in GetRouteAsync.
						MainThread.BeginInvokeOnMainThread(async () =>
						{
							try
							{
								await GetRouteAsync();
							}
							catch (Exception e)
							{
								_logger.Warn(e, "Failed polling for route changes");
								Microsoft.AppCenter.Crashes.Crashes.TrackError(e);
							}
						});
					}

					return CheckForRoute;
				});
			}
		}
		public async Task GetRouteAsync()
		{
			// Drops overlapping calls from the timer and the refresh command, so only one fetch
			// and navigation runs at a time.
			if (IsGettingRoute)
			{
				_logger.Info("Currently already getting route, returning");
				return;
			}
			IsGettingRoute = true;
			OnPropertyChanged(nameof(IsGettingRoute));
			try
			{
				await _stopService.FetchRouteAsync();
				// Settings are initialised from a snapshot list of the freshly fetched stops.
				SettingsHelper.InitRouteSettings(Stops.ToList());
				if (Route is not null)
				{
					RouteLoaded?.Invoke(this, EventArgs.Empty);
				
					// A route that is already STARTED skips the load and start flow and opens the
					// stop view or the driving list directly, matching what StartRouteAsync does
					// right after starting.
					if (Route.Status == RouteStatusEnum.STARTED)
					{
						if (SettingsHelper.GuidedDriving)
						{
							_dialogService.ShowLoading(AppTranslations.common_Loading);
							await _stopService.GetNextInProgress();
							_dialogService.HideLoading();

							SetMainPage(new StopView());
						}
						else
						{
							await PushModalAsync(DrivingList.Instance);
						}
					}
				}
				else
				{
					// No route is assigned: the app returns to the root page, then the service's
					// route state is cleared.
					_logger.Info("Route is null, going to root view");
					await PopToRootAsync();
					_stopService.Reset();
				}
			}
			finally
			{
				// Cleared even when the fetch or the navigation throws, so later calls are not
				// turned away by the guard above.
				IsRefreshing = false;
				IsGettingRoute = false;
			}
			// Reached only when no exception leaves the try block; bindings then read the newly
			// fetched route.
			RaiseAllPropertiesChanged();
			_logger.Trace("End get route");
		}
		/// <summary>
		/// Notifies every computed property, since each reads StopService state that changes
		/// without telling this view model.
		/// </summary>
		public void RaiseAllPropertiesChanged()
		{
			OnPropertyChanged(nameof(Route));
			OnPropertyChanged(nameof(IsGettingRoute));
			OnPropertyChanged(nameof(IsRouteVisible));
			OnPropertyChanged(nameof(TotalStops));
			OnPropertyChanged(nameof(IsWaitingForRoute));
			OnPropertyChanged(nameof(IsRefreshEnabled));
			OnPropertyChanged(nameof(IsCommandEnabled));
			OnPropertyChanged(nameof(LastDeliveryEta));
			OnPropertyChanged(nameof(TotalPlannedParcels));
			OnPropertyChanged(nameof(ShowTotalParcels));
			OnPropertyChanged(nameof(CanContinueScanning));
			OnPropertyChanged(nameof(ShowLoadRouteButtonOnly));
			OnPropertyChanged(nameof(TotalWeight));
			OnPropertyChanged(nameof(Stops));
			OnPropertyChanged(nameof(Deliveries));
			RaiseCommandsCanExecuteChanged();
		}
		void RaiseCommandsCanExecuteChanged()
		{
			// Makes the button re-run CanContinueScanning against the current scan data.
			ContinueScanningCommand.RaiseCanExecuteChanged();
		}
		async Task ExecuteRouteToNextStateCommand()
		{
			_logger.Trace("Execute route to next state command executing");
			// Ignores taps while a load or start is still running; the two methods below set these
			// flags.
			if (IsLoadingRoute || IsStartingRoute)
			{
				return;
			}
			if (Route is null)
			{
				return;
			}
			// Only ASSIGNED and LOADING have a next step here; any other status leaves the route
			// as it is.
			switch (Route.Status)
			{
				case RouteStatusEnum.ASSIGNED:
					await LoadRouteAsync();
					break;
				case RouteStatusEnum.LOADING:
					await StartRouteAsync();
					break;
				default:
					break;
			}
		}
		async Task LoadRouteAsync()
		{
			_logger.Trace("Loading route {routeNumber}", Route.RouteNumber);
			TrackEvent("Load Route", new Dictionary<string, string> {
				{ "RouteNumber", Route.RouteNumber }
			});
			IsLoadingRoute = true;
			try
			{
				await _stopService.LoadRoute();
				this.RaiseAllPropertiesChanged();
				// Cleared as soon as the load succeeds, before the optional scan view opens; the
				// finally clears it on failure too.
				IsLoadingRoute = false;
				// A separate inner try lets a failure to open the scan view show its own toast
				// while the load itself still counts as done.
				try
				{
					if (this.SettingsHelper.LoadScanRoute)
					{
						_logger.Info("Scanning forced ON, pushing scan view");
						await PushLoadScanningView();
					}
				}
				catch (Exception e)
				{
					_logger.Warn(e, "Failed starting scanning for route {routeNumber}", Route.RouteNumber);
					_dialogService.ShowToast(AppTranslations.RouteView_ScanStartError);
					Microsoft.AppCenter.Crashes.Crashes.TrackError(e);
				}
			}
			catch (Exception e)
			{
				_logger.Warn(e, "Failed loading route {routeNumber}", Route.RouteNumber);
				_dialogService.ShowToast(AppTranslations.RouteView_LoadError);
				Microsoft.AppCenter.Crashes.Crashes.TrackError(e);
			}
			finally
			{
				IsLoadingRoute = false;
			}
		}

		async Task StartRouteAsync()
		{
			_logger.Trace("Starting Route {routeNumber}", Route.RouteNumber);
			// Set before the confirmations, so repeated taps are ignored while dialogs are open.
			IsStartingRoute = true;

			// With forced load scanning, two checks run before starting, each asking for
			// confirmation; declining either one reopens scanning instead of starting.
			if (this.SettingsHelper.LoadScanRoute)
			{
				var deliveriesWithScanData = Deliveries.Where(x => x.PickupDelivery.ScanData is not null).ToList();
				var loaded = deliveriesWithScanData.SelectMany(x => x.PickupDelivery.ScanData.Loaded).ToList();
				var planned = deliveriesWithScanData.SelectMany(x => x.PickupDelivery.ScanData.Planned).ToList();

				if (planned.Any())
				{
					// Set difference by value: planned A, B, C with loaded A, C leaves B, which is
					// shown in the confirmation text.
					var missingBarcodes = planned.Except(loaded);
					if (missingBarcodes.Any())
					{
						_logger.Info($"Missing barcodes for route {Route.RouteNumber}, Missing codes: {String.Join(",", missingBarcodes)}. Waiting for confirmation");
						if (await _dialogService.ConfirmAsync("Scanning", $"{String.Join(",", missingBarcodes)} {AppTranslations.RouteView_ParcelsMissingSpecificError}") == false)
						{
							_logger.Info("User confirmed to keep scanning");
							// Continue scan if user canceled confirmation
							IsStartingRoute = false;
							await PushLoadScanningView();
							return;
						}
						_logger.Info($"Skipped scanning missing barcodes");

					}
				}

				// A delivery counts as loaded once it has at least one loaded parcel; for example,
				// four deliveries that SkipParcelScan does not exempt but only three loaded gives
				// 3 < 4, so the driver is asked again.
				var numberDeliveriesWithItems = deliveriesWithScanData.Count(x => x.PickupDelivery.ScanData.Loaded.Count > 0);
				var numberDeliveriesRequiringScan = Deliveries.Count(x => SettingsHelper.SkipParcelScan(x) == false);

				if (numberDeliveriesWithItems < numberDeliveriesRequiringScan)
				{
					_logger.Info("Loaded deliveries is less than deliveries requering scanning, Waiting for confirmation");
					if (await _dialogService.ConfirmAsync("Scanning", AppTranslations.RouteView_ParcelsMissingError) == false)
					{
						_logger.Info("User confirmed to keep scanning");
						// Continue scan if user canceled confirmation
						IsStartingRoute = false;
						await PushLoadScanningView();
						return;
					}
					_logger.Info($"Skipped scanning unscanned deliveries");
				}
			}
			// A current location is needed to start; without one the driver sees an alert and the
			// start is abandoned.
			var curLoc = await _locationTracker.GetCurrentLocationAsync(GeolocationAccuracy.Best);
			if (curLoc == null)
			{
				await _dialogService.ShowAlertAsync(AppTranslations.Start_Route_Enable_Location_Error);
				IsStartingRoute = false;
				return;
			}
			else
			{
				// RouteDate parses to local midnight with no time zone, so it is compared with
				// today's local date.
				var startDate = DateTime.Parse(Route.RouteDate);
				// A route dated today or earlier starts without asking; a later date needs the
				// driver to confirm an early start.
				var isAfterStartDate = DateTime.Now.Date >= startDate;

				if (!isAfterStartDate && !await _dialogService.ConfirmAsync("Start", AppTranslations.RouteView_Warning_Start_Early))
				{
					IsStartingRoute = false;
					return;
				}
			}
			TrackEvent("Start Route", new Dictionary<string, string> {
				{ "RouteNumber", Route.RouteNumber }
			});

			try
			{
				_logger.Trace("Starting route {routeNumber}", Route.RouteNumber);
				await _stopService.StartRouteAsync();
				// The same navigation choice GetRouteAsync makes for an already started route,
				// except that a new DrivingList page is created here.
				if (SettingsHelper.GuidedDriving)
				{
					await _stopService.GetNextInProgress();
					SetMainPage(new StopView());
				}
				else
				{
					await PushModalAsync(new DrivingList());
				}
				IsStartingRoute = false;
				RaiseAllPropertiesChanged();
			}
			catch (Exception e)
			{
				_logger.Warn(e, "Failed to start route");
				_dialogService.ShowToast(AppTranslations.RouteView_StartError);
				Microsoft.AppCenter.Crashes.Crashes.TrackError(e);
			}
			finally
			{
				// Cleared on every path out of the start, including failures that only show a
				// toast.
				IsStartingRoute = false;
			}
		}
		bool CanGoBackToScanning()
		{
			// Unlike StartRouteAsync, deliveries that SkipParcelScan exempts are left out before
			// the barcodes are compared.
			var deliveriesWithScanData = Deliveries.Where(x => SettingsHelper.SkipParcelScan(x) == false && x.PickupDelivery.ScanData is not null).ToList();

			var loaded = deliveriesWithScanData.SelectMany(x => x.PickupDelivery.ScanData.Loaded);
			var planned = deliveriesWithScanData.SelectMany(x => x.PickupDelivery.ScanData.Planned);
			// if any planned and missing barcodes -> return true
			if (planned.Any())
			{
				// When any barcodes are planned, the answer rests only on whether one is missing;
				// the delivery count check below runs only when none are planned.
				return planned.Except(loaded).Any();
			}

			// if number loaded is less than number of deliveries requering scanning -> return true
			var numberDeliveriesWithItems = deliveriesWithScanData.Count(x => x.PickupDelivery.ScanData.Loaded.Count > 0);
			var numberDeliveriesRequiringScan = Deliveries.Count(x => SettingsHelper.SkipParcelScan(x) == false);
			return numberDeliveriesWithItems < numberDeliveriesRequiringScan;
		}

		/// <summary>
		/// Guided scanning reuses one shared page instance, while the all-deliveries pages are
		/// created new on every call; the scanning-unit setting picks keyboard-wedge input over the
		/// camera.
		/// </summary>
		async Task PushLoadScanningView()
		{
			_logger.Trace("Pushing load scanning view");
			if (GuidedScanning)
			{
				if (UseScanningUnit)
				{
					TrackEvent("Scan Parcels Scanning Unit");
					await PushModalAsync(ScanWithKeyboardWedgeView.Instance);
				}
				else
				{
					TrackEvent("Scan Parcels Camera");
					await PushModalAsync(LoadScanView.Instance);
				}

			}
			else
			{
				if (UseScanningUnit)
				{
					TrackEvent("Scan all deliveries scanning unit");
					await PushModalAsync(new LoadScanAllDeliveriesWithKeyboardWedgeView());
				}
				else
				{
					TrackEvent("Scan all deliveries camera");
					await PushModalAsync(new LoadScanAllDeliveriesView());
				}
			}
		}
	}
}
