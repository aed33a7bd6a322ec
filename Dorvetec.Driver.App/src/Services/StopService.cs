/*
 * Holds the driver's current route, its filtered stop list and the current stop as shared state
 * for view models, and keeps them in step with the server through IRouteApi. FetchRouteAsync must
 * run first, because most other methods read CurrentRoute or CurrentStop without checking them.
 * Stops are advanced either in guided mode, where the server picks the next stop, or manually by
 * stop id. Both paths send drop-off stops through ServeDropOff. Background tracking is started
 * when a route is or becomes started, and stopped when no route remains.
 */
using MvvmHelpers;
using NLog;
using Refit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Dorvetec.Driver.App.Interfaces;
using Dorvetec.Driver.App.Models;
using Dorvetec.Driver.App.RefitInternalGenerated;
using Dorvetec.Driver.App.Services.Settings;
using Dorvetec.Driver.App.Services.Tracking;
using Xamarin.Essentials;

namespace Dorvetec.Driver.App.Services
{
    public class StopService
    {
        private readonly IRouteApi _routeApi;
        private readonly IBackgroundServiceHelper _backgroundTracking;
        private readonly ILogger _logger;
        private readonly SettingsHelper _settingsHelper;

        public Route CurrentRoute { get; set; }
        public ObservableRangeCollection<Stop> Stops { get; set; } = new ObservableRangeCollection<Stop>();
        public Stop CurrentStop { get; set; }
        /// <summary>
        /// True while a drop-off is waiting on a pickup that is still loaded. CurrentStop then
        /// points at that pickup.
        /// </summary>
        public bool AtDropOff { get; set; }
        public event EventHandler OnRouteAssigned;
        /// <summary>
        /// Raised by RefreshRoute when the server reports a different route or none at all.
        /// </summary>
        public event EventHandler ActiveRouteChanged;

        public StopService(IRouteApi routeApi, IBackgroundServiceHelper backgroundTracking, SettingsHelper settingsHelper)
        {
            _routeApi = routeApi;
            _backgroundTracking = backgroundTracking;
            _logger = LogManager.GetLogger(GetType().Name);
            _settingsHelper = settingsHelper;

        }
        private async void OnRouteAssignedAsync(object sender, System.EventArgs e)
        {
            OnRouteAssigned?.Invoke(this, e);
        }
        /// <summary>
        /// Any exception is caught here, so callers see no failure, only the resulting state.
        /// </summary>
        public async Task FetchRouteAsync()
        {
            try
            {
                _logger.Trace("Begin Fetch Assigned Route");

                var current = await _routeApi.GetMyRouteAsync();
                // Reset runs only after the request succeeds, so a failed request keeps the
                // previous route and stops, unless the failure is a 404.
                Reset();
                CurrentRoute = current;

                if (CurrentRoute != null)
                {
                    Stops.Clear();
                    // Keeps only delivery, pickup and drop-off stops, ordered by SortOrder.
                    Stops.AddRange(CurrentRoute.Stops.Where(x => x.IsDelivery || x.IsPickup || x.IsDropOff).OrderBy(x => x.SortOrder));
                    // Resumes tracking when the app fetches a route that was already started.
                    if (CurrentRoute.Status == RouteStatusEnum.STARTED)
                    {
                        _backgroundTracking.Start();
                    }
                }
            }
            catch (ApiException ex)
            {
                if (ex.StatusCode == HttpStatusCode.NotFound)
                {
                    _logger.Warn(ex, "couldnt find assigned route");
                    Reset();
                }
                _logger.Warn(ex, "failed fetching route");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "failed fetching route");
                Microsoft.AppCenter.Crashes.Crashes.TrackError(ex);
            }

            // A route with no qualifying stops counts as no route. This also clears the route
            // after a 404, because the 404 path empties Stops.
            if (!Stops.Any())
            {
                CurrentRoute = null;
            }

            if (CurrentRoute == null)
            {
                _backgroundTracking.Stop();
            }

            _logger.Trace("End Fetching route");
        }

        public void Reset()
        {
            _logger.Info("Clearing the apps saved state of route and deliveries");
            CurrentRoute = null;
            Stops.Clear();
            CurrentStop = null;
        }

        /// <summary>
        /// Requires CurrentRoute. When the server's route id differs, the event is raised and Stops
        /// is left as it was. Non-API errors are only logged.
        /// </summary>
        public async Task RefreshRoute()
        {
            try
            {
                var newAssignedRoute = await _routeApi.GetMyRouteAsync();
                if (CurrentRoute.Id != newAssignedRoute.Id)
                {
                    ActiveRouteChanged?.Invoke(this, System.EventArgs.Empty);
                    return;
                }
                Stops.Clear();
                Stops.AddRange(newAssignedRoute.Stops.Where(x => x.IsDelivery || x.IsPickup || x.IsDropOff).OrderBy(x => x.SortOrder));
            }
            catch (ApiException ex)
            {
                if (ex.StatusCode == HttpStatusCode.NotFound)
                {
                    ActiveRouteChanged?.Invoke(this, System.EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "failed fetching route");
            }
        }

        /// <summary>
        /// The local status and tracking change only after the server call succeeds. Exceptions
        /// reach the caller.
        /// </summary>
        public async Task StartRouteAsync()
        {
            _logger.Trace("Starting route {routenumber} {routeId}", CurrentRoute.RouteNumber, CurrentRoute.Id);
            await _routeApi.StartAsync(CurrentRoute.Id);
            CurrentRoute.Status = RouteStatusEnum.STARTED;
            _backgroundTracking.Start();
        }

        /// <summary>
        /// The server copy replaces CurrentStop, so the comment typed for the current action and
        /// the tracked-item counts are saved first and put back afterwards. The comment is restored
        /// only when the refetched stop's action is "delivering" or "loading". Any other action
        /// falls back to the delivery comment when reading, but restores nothing.
        /// </summary>
        public async Task RefreshStopAsync()
        {
            _logger.Trace("Refreshing stop {StopId}", CurrentStop.Id);
            var comment = CurrentStop.GetStopAction() switch
            {
                "delivering" => CurrentStop.PickupDelivery.ProofOfDelivery.Comment,
                "loading" => CurrentStop.PickupDelivery.ProofOfPickup.Comment,
                _ => CurrentStop.PickupDelivery.ProofOfDelivery.Comment,
            };

            var trackedItems = CurrentStop.PickupDelivery.TrackedItems;
            try
            {
                CurrentStop = await _routeApi.GetStopAsync(CurrentRoute.Id, CurrentStop.Id);

                if (CurrentStop.GetStopAction() == "delivering")
                {
                    CurrentStop.PickupDelivery.ProofOfDelivery.Comment = comment;
                } else if (CurrentStop.GetStopAction() == "loading")
                {
                    CurrentStop.PickupDelivery.ProofOfPickup.Comment = comment;
                }
                CurrentStop.PickupDelivery.TrackedItems = trackedItems;
            }
            catch (ApiException ex)
            {
                if (ex.StatusCode == HttpStatusCode.NotFound)
                {
                    _logger.Warn(ex, "Current stop with id {StopId} not found", CurrentStop.Id);
                    Microsoft.AppCenter.Crashes.Crashes.TrackError(ex, new System.Collections.Generic.Dictionary<string, string> { { "StopId", CurrentStop.Id } });
                }
                // On any API error, the stop is replaced by the server's guided in-progress stop.
                // An exception from that call goes to the caller.
                _logger.Warn(ex, "Failed to refresh current stop");
                CurrentStop = await _routeApi.SetInprogressGuidedAsync(CurrentRoute.Id);
            }
        }

        /// <summary>
        /// The trace logs the stop's old status. The new status comes from the status argument, and
        /// tag is sent as SubStatus.
        /// </summary>
        public async Task SaveCurrentStop(Location location, string driverComment, string tag, string status)
        {
            _logger.Trace("Saving current stop {id} end status {status} with location lat {lat}, lng {lng}",
                CurrentStop.Id, CurrentStop.Status, location.Latitude, location.Longitude);

            var contract = new UpdateStopStatusContract()
            {
                DriverComment = driverComment,
                TrackedItems = CurrentStop.PickupDelivery.TrackedItems,
                Status = status,
                SubStatus = tag,
                Latitude = location.Latitude,
                Longitude = location.Longitude,
                Accuracy = location.Accuracy
            };
            try
            {
                await _routeApi.UpdateStopStatusAsync(CurrentStop.Id, contract);
            }
            catch (Exception ex)
            {
                // A 404 is only logged, so saving a stop the server no longer has does not stop
                // the flow. Every other error is rethrown.
                if (ex is ApiException { StatusCode: HttpStatusCode.NotFound })
                {
                    _logger.Warn(ex, "Stop to update not found");
                }
                else
                {
                    _logger.Error(ex, "Failed to update stop");
                    throw;
                }
            }
        }

        /// <summary>
        /// A 404 means no stop is left to serve, so CurrentStop is cleared. Other errors leave
        /// CurrentStop unchanged and are only logged.
        /// </summary>
        public async Task GetNextInProgress()
        {
            try
            {
                var nextStop = await _routeApi.SetInprogressGuidedAsync(CurrentRoute.Id);

                if (nextStop.IsDropOff)
                {
                    await ServeDropOff(nextStop);
                }
                else
                {
                    CurrentStop = nextStop;
                }
            }
            catch (Exception ex)
            {
                if (ex is ApiException serviceEx && serviceEx.StatusCode == HttpStatusCode.NotFound)
                {
                    CurrentStop = null;
                }

                _logger.Error(ex, "Failed to get next stop");
            }
        }

        /// <summary>
        /// Same handling as GetNextInProgress, but the driver chooses the stop by id.
        /// </summary>
        public async Task SetNextInProgress(string deliveryId)
        {
            try
            {
                var nextStop = await _routeApi.SetInprogressManualAsync(CurrentRoute.Id, deliveryId);

                if (nextStop.IsDropOff)
                {
                    await ServeDropOff(nextStop);
                } else
                {
                    CurrentStop = nextStop;
                }
            }
            catch (Exception ex)
            {
                if (ex is ApiException serviceEx && serviceEx.StatusCode == HttpStatusCode.NotFound)
                {
                    _logger.Warn(ex, "No InProgress delivery could be found, route completed");
                    CurrentStop = null;
                }

                _logger.Error(ex, "Failed to get next delivery");
            }
        }

        /// <summary>
        /// Looks up the route's stops on the server for a pickup whose status is "loaded" or
        /// "loadedissue". If there is none, the drop-off is completed and, in guided mode, the next
        /// stop is requested. That can lead back here through GetNextInProgress until the server
        /// returns a stop that is not a drop-off. If there is one, the pickup becomes CurrentStop.
        /// </summary>
        private async Task ServeDropOff(Stop dropOff)
        {
            var pendingPickup = (await _routeApi.GetStopsAsync(CurrentRoute.Id)).FirstOrDefault(x => (x.IsPickup && x.Status == "loaded") || (x.IsPickup && x.Status == "loadedissue"));
            if (pendingPickup == null)
            {
                AtDropOff = false;
                try
                {
                    await _routeApi.UpdateStopStatusAsync(dropOff.Id, new UpdateStopStatusContract()
                    {
                        Status = "completed"
                    });
                    // Also marks the local copy completed. If Stops lacks this id, First throws
                    // and the catch below logs it.
                    Stops.First(x => x.Id == dropOff.Id).Status = "completed";
                }
                catch (Exception ex)
                {
                    if (ex is ApiException serviceEx && serviceEx.StatusCode == HttpStatusCode.NotFound)
                    {
                        _logger.Warn(ex, "Could not find");
                        CurrentStop = null;
                    }
                    _logger.Error(ex, "Failed to get next delivery");

                }
                if (_settingsHelper.GuidedDriving)
                {
                    await GetNextInProgress();
                }
            }
            else
            {
                AtDropOff = true;
                CurrentStop = pendingPickup;
            }
            
        }

        public async Task<IEnumerable<StopMessage>> GetStopMessages()
        {
            // Needs CurrentStop. When no route is loaded, the route id passed is null.
            return await _routeApi.GetStopMessagesAsync(CurrentRoute?.Id, CurrentStop.Id);
        }

        /// <summary>
        /// The local status becomes LOADING only after the server call succeeds.
        /// </summary>
        public async Task LoadRoute()
        {
            await _routeApi.LoadAsync(CurrentRoute.Id);
            CurrentRoute.Status = RouteStatusEnum.LOADING;
        }
    }
}
