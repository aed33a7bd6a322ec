/*
 * Android implementation of IBackgroundServiceHelper, registered with the Xamarin.Forms
 * DependencyService. Start creates a thread-pool timer that fires at once and then every Interval.
 * Each tick only queues TrackAsync on the main thread, which reads a position and hands it to the
 * LocationTracker resolved from Startup.ServiceProvider. Stop disposes the timer. Both lock on the
 * instance, and a repeated Start keeps the timer already running.
 */
using System;
using System.Threading;
using Dorvetec.Driver.App.Droid.Services;
using Dorvetec.Driver.App.Services.Tracking;
using NLog;
using Xamarin.Essentials;
using Xamarin.Forms;

[assembly: Dependency(typeof(BackgroundServiceHelper))]

namespace Dorvetec.Driver.App.Droid.Services
{
    /// <summary>
    /// Location updates while started: every few seconds the position goes to the LocationTracker, on the main thread
    /// as Android delivers location callbacks.
    /// </summary>
    public class BackgroundServiceHelper : IBackgroundServiceHelper
    {
        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);
        private readonly ILogger _logger = LogManager.GetLogger(nameof(BackgroundServiceHelper));
        private Timer _timer;

        public void Start()
        {
            lock (this)
            {
                _timer ??= new Timer(_ => Device.BeginInvokeOnMainThread(TrackAsync), null, TimeSpan.Zero, Interval);
            }
        }

        public void Stop()
        {
            lock (this)
            {
                _timer?.Dispose();
                _timer = null;
            }
        }

        private async void TrackAsync()
        {
            // A tick already queued on the main thread can still run after Stop; this check makes
            // it do nothing then.
            if (_timer == null)
            {
                return;
            }
            try
            {
                // Waits at most 2 seconds for a fix. A null location, or no LocationTracker
                // registered yet, skips this tick silently.
                var location = await Geolocation.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.Best, TimeSpan.FromSeconds(2)));
                var tracker = (LocationTracker)Startup.ServiceProvider?.GetService(typeof(LocationTracker));
                if (location != null && tracker != null)
                {
                    await tracker.TrackLocationAsync(location);
                }
            }
            catch (Exception ex)
            {
                // TrackAsync is async void, so an exception not caught here would escape onto the
                // main thread. Each failure is only logged, and the next tick tries again.
                _logger.Warn(ex, "Location update failed");
            }
        }
    }
}
