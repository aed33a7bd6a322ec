/*
 * Decides which device location fixes to send to the driver API, sends them, and exposes counters
 * and timestamps for binding. TrackLocationAsync throttles sends by the time since the last sent
 * fix, the distance moved, the speed and how near the current stop is. It keeps the last sent fix
 * and its time as state between calls. It also stops the background helper when there is no active
 * route. GetCurrentLocationAsync makes one-off reads, which CurrentDistanceFromAsync uses.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Microsoft.AppCenter.Crashes;
using NLog;
using PropertyChanged;
using Dorvetec.Driver.App.Models;
using Dorvetec.Driver.App.Services.API;
using Xamarin.Essentials;
using Dorvetec.Driver.App.Enums;

namespace Dorvetec.Driver.App.Services.Tracking
{
    [AddINotifyPropertyChangedInterface]
    public class LocationTracker : INotifyPropertyChanged
    {
        private readonly IDriverApi _driverApi;
        private readonly IBackgroundServiceHelper _backgroundServiceHelper;
        private readonly StopService _stopService;
        private readonly ILogger _logger;

        public event PropertyChangedEventHandler PropertyChanged;

        public DateTime LastTrackedLocationTimeStamp { get; set; }

        public Location LastTrackedLocation { get; set; }

        public DateTime LastSuccess { get; set; }

        public DateTime LastFailure { get; set; }

        public DateTime LastPing { get; set; }

        public long SuccessfulTracks { get; set; }

        public long FailedTracks { get; set; }

        public LocationTracker(IDriverApi driverApi, IBackgroundServiceHelper backgroundServiceHelper, StopService stopService)
        {
            _driverApi = driverApi;
            _backgroundServiceHelper = backgroundServiceHelper;
            _stopService = stopService;
            _logger = LogManager.GetLogger(GetType().Name);
        }

        public async Task<double> CurrentDistanceFromAsync(Location location)
        {
            var currentLocation = await GetCurrentLocationAsync(GeolocationAccuracy.High);

            if (currentLocation != null)
            {
                // Only fixes with Accuracy under 100 are used. A poor or missing fix returns 0,
                // the same value as standing exactly on the target.
                if (currentLocation.Accuracy < 100)
                {
                    return currentLocation.CalculateDistance(location, DistanceUnits.Kilometers) * 1000;
                }
            }
            return 0;
        }

        public async Task TrackLocationAsync(Location location)
        {
            if (location is null)
            {
                return;
            }
            LastPing = DateTime.Now;

            var metersMoved = 0;
            // Speed / 5 sets the minimum gap between sends, so a speed of 50 (m/s in
            // Xamarin.Essentials) gives 10 s. With no speed the value is null, the later seconds
            // <= null test is false, and that rule never applies.
            double? minIntervalSeconds = location.Speed is null ? null : (location.Speed / 5);
            var seconds = 0;
            var secondsTotal = 120;
            var isCloseToStopPoint = false;
            // With no route, or with a route that is completed or only assigned, the background
            // helper is stopped, but this fix is still processed and may still be sent.
            if (_stopService.CurrentRoute == null || (_stopService.CurrentRoute?.Status == RouteStatusEnum.COMPLETED || _stopService.CurrentRoute?.Status == RouteStatusEnum.ASSIGNED))
            {
                _backgroundServiceHelper.Stop();
            }
            if (_stopService.CurrentStop != null)
            {
                var stopAction = _stopService.CurrentStop.GetStopAction();
                // A "loading" stop targets the pickup address; "delivering" and any other action
                // target the delivery address.
                var stopPoint = stopAction switch
                {
                    "delivering" => new Location(_stopService.CurrentStop.PickupDelivery.DeliveryAddress.Latitude, _stopService.CurrentStop.PickupDelivery.DeliveryAddress.Longitude),
                    "loading" => new Location(_stopService.CurrentStop.PickupDelivery.PickupAddress.Latitude, _stopService.CurrentStop.PickupDelivery.PickupAddress.Longitude),
                    _ => new Location(_stopService.CurrentStop.PickupDelivery.DeliveryAddress.Latitude, _stopService.CurrentStop.PickupDelivery.DeliveryAddress.Longitude),
                };
                // Within 500 m of the stop, the minimum gap drops to 5 s and the 10 s floor below
                // no longer applies.
                if (stopPoint.CalculateDistance(location, DistanceUnits.Kilometers) * 1000 <= 500)
                {
                    minIntervalSeconds = 5;
                    isCloseToStopPoint = true;
                }
            }

            if (LastTrackedLocation != null)
            {
                metersMoved = (int)(Location.CalculateDistance(location, LastTrackedLocation, DistanceUnits.Kilometers) * 1000);
                // A timestamp that was never set yields -1, which skips every throttle rule;
                // Convert.ToInt32 rounds the elapsed seconds.
                seconds = Convert.ToInt32(LastTrackedLocationTimeStamp != DateTime.MinValue ? DateTime.Now.Subtract(LastTrackedLocationTimeStamp).TotalSeconds : -1);

                // The rules apply in order: skip if 10 s or less have passed and the stop is not
                // near; skip if within the speed-based gap; skip if within 120 s and moved 5 m or
                // less. For example, 60 s with 3 m moved is skipped, while 130 s standing still is
                // sent.
                if (seconds > -1)
                {
                    if (seconds <= 10 && !isCloseToStopPoint)
                        return;

                    if (seconds <= minIntervalSeconds)
                    {
                        return;
                    }

                    if (seconds <= secondsTotal && metersMoved <= 5)
                    {
                        return;
                    }
                }
            }

            try
            {
                // The timestamp is set before the push, so a failed push also restarts the
                // interval, while LastTrackedLocation keeps the last successful fix.
                LastTrackedLocationTimeStamp = DateTime.Now;
                await _driverApi.PushDriverTrackingUpdated(new TrackingUpdateRequest
                {
                    Latitude = location.Latitude,
                    Longitude = location.Longitude,
                    Accuracy = location.Accuracy,
                    Bearing = (int?)location.Course,
                    MetersMoved = metersMoved,
                    SecondsSinceLastUpdate = seconds,
                    Speed = (int?)location.Speed
                });
                // The log is written only after the API call returns without throwing.
                LocalTrackingPersistanceService.WriteLocationlog(location);

                LastTrackedLocation = location;
                SuccessfulTracks++;
                LastSuccess = DateTime.Now;
            }
            catch
            {
                LastFailure = DateTime.Now;
                FailedTracks++;
            }
            // Raised after both success and failure, but not for throttled calls, which return
            // earlier.
            RaiseTrackingStateUpdated();
        }

        private void RaiseTrackingStateUpdated()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LastSuccess)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LastFailure)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LastTrackedLocation)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LastPing)));
        }

        public async Task<Location> GetCurrentLocationAsync(GeolocationAccuracy accuracy)
        {
            _logger.Trace("Getting current location");
            try
            {
                // Waits at most 2 s for a fix. Errors are logged, reported to App Center and
                // returned as null.
                return await Geolocation.GetLocationAsync(new GeolocationRequest(accuracy, TimeSpan.FromSeconds(2)));
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Failed getting current location");
                Crashes.TrackError(ex);
                return null;
            }
        }
    }
}
