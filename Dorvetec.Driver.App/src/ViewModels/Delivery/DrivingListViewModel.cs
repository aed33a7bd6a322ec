/*
 * Backs the driver's delivery list screen. Route, current stop and stop list are read live from
 * StopService, and the totals, last ETA and grouped list are computed from them on demand.
 * RefreshRoute and GroupDeliveries rebuild the groups after a route reload. ExpandOrCollapseGroup
 * and UpdateListView then derive the visible list from the full groups, so GroupDeliveries must
 * run before either of them. A two-minute timer re-fetches the route and leaves the screen once
 * the route is no longer started, and selecting or completing stops moves the app to other main
 * pages.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dorvetec.Driver.App.Models;
using Dorvetec.Driver.App.Resx;
using Dorvetec.Driver.App.Services;
using Dorvetec.Driver.App.Services.Settings;
using Dorvetec.Driver.App.Services.Tracking;
using Dorvetec.Driver.App.Services.UI;
using Dorvetec.Driver.App.Views.Delivery;
using Dorvetec.Driver.App.Views.Route;
using AsyncAwaitBestPractices.MVVM;
using Xamarin.Forms;
using System;
using System.ComponentModel;
using MvvmHelpers;

namespace Dorvetec.Driver.App.ViewModels.Delivery
{
    public class DrivingListViewModel : ViewModelBase
    {
        private readonly StopService _stopService;
        private readonly DialogService _dialogService;
        private readonly IBackgroundServiceHelper _backgroundServiceHelper;

        public Models.Route Route => _stopService.CurrentRoute;
        public Stop Stop => _stopService.CurrentStop;
        /// <summary>
        /// Builds a new list from the service on every read, so each totals property below
        /// enumerates the stops again.
        /// </summary>
        public List<Stop> Deliveries => _stopService.Stops.ToList();

        /// <summary>
        /// Full grouping with each group's real items and expanded flag; the list bound to the view
        /// is derived from it.
        /// </summary>
        private List<DeliveryGroup> _allGroupedDeliveries;

        private List<DeliveryGroup> _expandedGroupedDeliveries;
        public List<DeliveryGroup> ExpandedGroupedDeliveries
        {
            get => _expandedGroupedDeliveries;
            set
            {
                // Equals on lists compares references, and GroupDeliveries and UpdateListView
                // always assign a new list, so every rebuild raises the notification.
                if (Equals(ExpandedGroupedDeliveries, value))
                    return;
                _expandedGroupedDeliveries = value;
                OnPropertyChanged(nameof(ExpandedGroupedDeliveries));
            }
        }
        public bool ReadOnly => SettingsHelper.GuidedDriving;

        private bool _isGettingRoute;
        public bool IsGettingRoute
        {
            get => _isGettingRoute;
            set
            {
                if (_isGettingRoute == value)
                    return;
                _isGettingRoute = value;
                OnPropertyChanged(nameof(IsGettingRoute));
            }
        }

        /// <summary>
        /// Visible only when a route is loaded and it has at least one stop.
        /// </summary>
        public bool IsRouteVisible => Route != null && TotalStops > 0;
        public int TotalStops => Deliveries.Count;

        private bool _isRefreshingRoute;
        public bool IsRefreshingRoute
        {
            get => _isRefreshingRoute;
            set 
            {
                if (_isRefreshingRoute == value)
                    return;
                _isRefreshingRoute = value;
                OnPropertyChanged(nameof(IsRefreshingRoute));
            }
        }

        /// <summary>
        /// Sum over nullable ints skips nulls, so planned counts of 3, null and 2 give 5.
        /// </summary>
        public int? TotalPlannedParcels => Deliveries.Select(x => x.PickupDelivery.ScanData?.Planned?.Count).Sum();
        public bool ShowTotalParcels => TotalPlannedParcels != null && TotalPlannedParcels > 0;
        public double TotalWeight => Deliveries.Sum(x => x.PickupDelivery.Weight);
        public string LastDeliveryEta
        {
            get
            {
                if (!Deliveries.Any())
                    return "";
                // Max over nullable times ignores missing ETAs; if every stop lacks one, the
                // result is null and the property returns null rather than the empty string.
                var lastDeliveryEta = Deliveries.Select(x => x.EstimatedTimeLocal).Max();
                // Formats as 24-hour hours and minutes, so 14:05 stays "14:05".
                return lastDeliveryEta?.ToString("HH:mm");
            }
        }

        public IAsyncCommand RefreshRouteCommand { get; }
        public IAsyncCommand CloseCommand { get; }

        /// <summary>
        /// Closing is offered only in guided driving while a stop is in progress.
        /// </summary>
        public bool CanClose => SettingsHelper.GuidedDriving && Stop != null;

        public DrivingListViewModel(StopService stopService, DialogService dialogService, UserStore userStore, SettingsHelper settingsHelper, IBackgroundServiceHelper backgroundServiceHelper) : base(userStore, stopService, dialogService, settingsHelper)
        {
            _stopService = stopService;
            _dialogService = dialogService;
            _backgroundServiceHelper = backgroundServiceHelper;
            RefreshRouteCommand = new AsyncCommand(RefreshRoute);
            CloseCommand = new AsyncCommand(PopModalAsync);
        }

        /// <summary>
        /// Leaves the services and commands unset, so the members that read StopService need the
        /// other constructor.
        /// </summary>
        public DrivingListViewModel()
        {
        }

        private bool _pollingForRoute;
        public bool PollingForRoute
        {
            get => _pollingForRoute;
            set
            {
                if (_pollingForRoute == value)
                    return;
                _pollingForRoute = value;
                OnPropertyChanged(nameof(PollingForRoute));
            }
        }

        public void StartPollingForRouteChanges()
        {
            // Guards against stacking a second timer when the screen calls this again.
            if (PollingForRoute)
                return;

            PollingForRoute = true;

            // Fires every two minutes; the callback's return value decides whether the timer keeps
            // running.
            Device.StartTimer(TimeSpan.FromMinutes(2), () =>
            {
                if (PollingForRoute)
                {
                    _logger.Info("polling for route changes");
                    // Raised before the main-thread work is queued, and cleared after the
                    // try/catch whether or not the fetch failed.
                    IsGettingRoute = true;
                    // The fetch runs on the main thread, and the bindings are refreshed once the new
                    // route has arrived.
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        try
                        {
                            await _stopService.FetchRouteAsync();
                            // No route, or any status other than STARTED, sends the driver back to
                            // the route screen.
                            if (Route?.Status != RouteStatusEnum.STARTED)
                            {
                                SetMainPage(new RouteView());
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed poll is logged and reported but does not stop the timer;
                            // the next tick tries again.
                            _logger.Warn(ex, "failed polling for route changes");
                            Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
                        }
                        IsGettingRoute = false;
                        RaiseAllPropertiesChanged();
                    });
                }

                // Setting PollingForRoute to false ends the timer at its next tick.
                return PollingForRoute;
            });
        }

        /// <summary>
        /// Reloads the route through the service and regroups the stops, then hides the loading
        /// overlay. It clears the pull-to-refresh flag and renotifies every bound property.
        /// </summary>
        public async Task RefreshRoute()
        {
            _dialogService.ShowLoading(AppTranslations.common_Loading);
            await _stopService.RefreshRoute();
            GroupDeliveries();
            _dialogService.HideLoading();
            IsRefreshingRoute = false;
            RaiseAllPropertiesChanged();
        }

        /// <summary>
        /// Computed properties raise nothing on their own, so after a route change each one is
        /// renotified here for the bindings to read them again.
        /// </summary>
        private void RaiseAllPropertiesChanged()
        {
            _logger.Info("properties updated for {viewModel}", nameof(DrivingListViewModel));
            OnPropertyChanged(nameof(Route));
            OnPropertyChanged(nameof(IsGettingRoute));
            OnPropertyChanged(nameof(IsRouteVisible));
            OnPropertyChanged(nameof(TotalStops));
            OnPropertyChanged(nameof(LastDeliveryEta));
            OnPropertyChanged(nameof(TotalPlannedParcels));
            OnPropertyChanged(nameof(ShowTotalParcels));
            OnPropertyChanged(nameof(Stop));
            OnPropertyChanged(nameof(TotalWeight));
            OnPropertyChanged(nameof(Deliveries));
            OnPropertyChanged(nameof(ExpandedGroupedDeliveries));
            OnPropertyChanged(nameof(CanClose));
            OnPropertyChanged(nameof(ReadOnly));
            // nameof keeps only the member name, so these two notifications carry "IsDelivery" and
            // "IsPickup" on this view model.
            OnPropertyChanged(nameof(Stop.IsDelivery));
            OnPropertyChanged(nameof(Stop.IsPickup));
        }

        /// <summary>
        /// Rejects stops that are already completed. A drop-off is blocked while any pickup is
        /// still pending or in progress. Otherwise the driver must confirm before the stop is set
        /// in progress and the stop page opens.
        /// </summary>
        public async Task OnDeliverySelected(Stop stop)
        {
            if (stop.IsStopCompleted)
            {
                _dialogService.ShowToast(AppTranslations.SelectNextDeliveryView_Already_Completed, false);
                return;
            }


            if (stop.IsDropOff)
            {
                // Status is compared with the exact lowercase strings "pending" and "inprogress".
                if (_stopService.Stops.Where(x => x.IsPickup).Any(s => s.Status == "pending" || s.Status == "inprogress"))
                {
                    _dialogService.ShowToast(AppTranslations.SelectNextDeliveryView_Load_Pickups_Required, false);
                    return;
                }
            }

            var title = AppTranslations.SelectNextDeliveryView_Start_Stop;
            var body = AppTranslations.SelectNextDeliveryView_Start_Stop_Text + " " + stop.PickupDelivery.ConsumerDetails.Name + "?";
            if (await _dialogService.ConfirmAsync(title, body))
            {
                // This is a manual action and not automated
                TrackEvent("Stop selected manually");


                _dialogService.ShowLoading(AppTranslations.common_Loading);
                // After this call, Stop reads the service's current stop, which is null when no
                // stop became active.
                await _stopService.SetNextInProgress(stop.Id);
                // if delivery and stop null, refresh route
                if (stop.IsDropOff && Stop == null)
                {
                    // RefreshRoute already hides the loading overlay, so the extra hide here runs
                    // after it.
                    await RefreshRoute();
                    _dialogService.HideLoading();
                    return;
                }
                // For any other stop type, a missing current stop means the selection could not
                // start; the driver is told, and the list is reloaded.
                if (Stop == null)
                {
                    _dialogService.ShowToast(AppTranslations.SelectNextStopView_Cannot_Drive_Stop, false);
                    await RefreshRoute();
                    _dialogService.HideLoading();
                    return;
                }

                _dialogService.HideLoading();
                SetMainPage(new StopView());
            }
        }

        public async Task RouteCompleted()
        {
            // Waits three seconds before it stops the background service and switches to the
            // completion page.
            await Task.Delay(3000);
            _backgroundServiceHelper.Stop();
            _logger.Info("Route {routeNumber} is completed", _stopService.CurrentRoute?.RouteNumber);
            // The route number is read through a null-conditional, so an unloaded route logs and
            // tracks a null number.
            TrackEvent("Route Completed", new Dictionary<string, string>
            {
                {"RouteNumber", _stopService.CurrentRoute?.RouteNumber}
            });
            SetFullScreenMainPage(new RouteCompletedView());
        }

        /// <summary>
        /// Finds the group's position in the visible list and toggles the matching group in the
        /// full list. This works because UpdateListView builds one visible group per full group in
        /// the same order. It then rebuilds the visible list.
        /// </summary>
        public void ExpandOrCollapseGroup(DeliveryGroup deliveryGroup)
        {
            var index = ExpandedGroupedDeliveries.IndexOf(deliveryGroup);
            _allGroupedDeliveries[index].Expanded = !_allGroupedDeliveries[index].Expanded;
            UpdateListView();
        }

        public void GroupDeliveries()
        {
            var groupedDeliveries = new List<DeliveryGroup>();
            // Splits stops by IsServiceCompleted; ordering the boolean key puts false first, so
            // the not-completed group comes before the completed one. A group appears only if it
            // has stops, so there are at most two.
            var isServiceCompletedGroup = from deliveryStop in Deliveries
                                                                group deliveryStop by new { deliveryStop.IsServiceCompleted } into grp
                                                                orderby grp.Key.IsServiceCompleted
                                                                select new
                                                                {
                                                                    grp.Key.IsServiceCompleted,
                                                                    newDeliveryStop = grp
                                                                };

            foreach (var group in isServiceCompletedGroup)
            {
                // The heading gets its count appended, e.g. with 5 stops and 2 completed: "Not
                // completed (3)" and then "Completed (2)", using the translated headings.
                var deliveryGroup = new DeliveryGroup(group.IsServiceCompleted ? AppTranslations.SelectNextDeliveryView_Completed : AppTranslations.SelectNextDeliveryView_Not_Completed)
                {
                    ItemCount = group.newDeliveryStop.Count()
                };
                foreach(var x in group.newDeliveryStop)
                {
                    deliveryGroup.Add(x);
                }
                groupedDeliveries.Add(deliveryGroup);
            }
            // Both fields point to the same list here, and every group starts expanded through the
            // constructor default, so the full and visible lists match until a group is toggled.
            ExpandedGroupedDeliveries = groupedDeliveries;
            _allGroupedDeliveries = groupedDeliveries;

        }

        /// <summary>
        /// Creates fresh group objects so the bound list changes reference. A collapsed group keeps
        /// its heading and real ItemCount but has no items, so its header still shows, e.g., "(3)"
        /// while no rows appear.
        /// </summary>
        public void UpdateListView()
        {
            var newGroupedDeliveries = new List<DeliveryGroup>();
            foreach (var group in _allGroupedDeliveries)
            {
                var visibleGroup = new DeliveryGroup(group.Heading, group.Expanded)
                {
                    ItemCount = group.Count
                };
                if (group.Expanded)
                {
                    foreach (var deliveryStop in group)
                    {
                        visibleGroup.Add(deliveryStop);
                    }
                }
                newGroupedDeliveries.Add(visibleGroup);
            }
            ExpandedGroupedDeliveries = newGroupedDeliveries;
        }
    }

    /// <summary>
    /// Collection of stops that also carries a heading, a displayed item count and an expanded flag
    /// for a grouped list header.
    /// </summary>
    public class DeliveryGroup : ObservableRangeCollection<Stop>, INotifyPropertyChanged
    {
        private string _heading;
        public string Heading
        {
            get => _heading;
            set
            {
                if (string.Equals(_heading, value, StringComparison.Ordinal))
                {
                    return;
                }

                _heading = value;
                // TitleWithCount depends on Heading, so it is renotified whenever the heading
                // changes.
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(TitleWithCount)));
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(Heading)));
            }
        }

        public string TitleWithCount => $"{Heading} ({ItemCount})";


        private int _itemCount;
        /// <summary>
        /// Set separately from the collection's own Count, so a collapsed visible group can show a
        /// count while holding no items.
        /// </summary>
        public int ItemCount
        {
            get => _itemCount;
            set
            {
                if (_itemCount == value)
                {
                    return;
                }

                _itemCount = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(TitleWithCount)));
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(ItemCount)));
            }
        }

        /// <summary>
        /// Switches between two glyph strings depending on Expanded; Expanded's setter renotifies
        /// it.
        /// </summary>
        public string ExpandCollapseIcon => !Expanded ? "\uf360" : "\uf35d";

        private bool _expanded;
        public bool Expanded
        {
            get => _expanded;
            set
            {
                if(_expanded != value)
                {
                    _expanded = value;
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(ExpandCollapseIcon)));
                    OnPropertyChanged(new PropertyChangedEventArgs(nameof(Expanded)));
                }
            }
        }

        /// <summary>
        /// Groups start expanded unless told otherwise; UpdateListView passes the full group's flag
        /// to carry the state over.
        /// </summary>
        public DeliveryGroup(string heading, bool expanded = true)
        {
            Heading = heading;
            Expanded = expanded;
        }
    }
}
