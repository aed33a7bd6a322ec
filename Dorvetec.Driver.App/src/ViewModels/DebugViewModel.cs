/*
 * Backs a diagnostics screen for the location tracker. Read-only properties mirror the
 * LocationTracker's timestamps and counters, and OnLocationPropertyChanged re-raises all of them
 * whenever the tracker reports any change. The location log text comes from
 * LocalTrackingPersistanceService through Refresh. Refresh runs once in StartTimer and then every
 * five seconds, until StopTimer clears the shared auto-refresh flag. Commands clear that log,
 * restart the background service, trigger a test crash, or upload compressed log files through App
 * Center Crashes. The clear and restart commands refresh the log afterwards.
 */
using Microsoft.AppCenter.Crashes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Dorvetec.Driver.App.Components.Exceptions;
using Dorvetec.Driver.App.Enums;
using Dorvetec.Driver.App.Services;
using Dorvetec.Driver.App.Services.Logging;
using Dorvetec.Driver.App.Services.Settings;
using Dorvetec.Driver.App.Services.Tracking;
using Dorvetec.Driver.App.Services.UI;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Dorvetec.Driver.App.ViewModels
{
    public class DebugViewModel : ViewModelBase
    {
        private bool _isAutoRefreshOn;
        private readonly LocationTracker _locationTracker;
        private readonly IBackgroundServiceHelper _backgroundTrackingService;
        private readonly LogFileService _loggingService;
        private bool _didUploadLogs;
        private string _locationLog;
        private string _environment;

        /// <summary>
        /// Shared stop flag for the refresh timer. StartTimer sets it and every tick reads it, so
        /// StopTimer takes effect at the next tick, up to five seconds later.
        /// </summary>
        private bool IsAutoRefreshOn
        {
            get => _isAutoRefreshOn;
            set
            {
                if (_isAutoRefreshOn == value) return;
                _isAutoRefreshOn = value;
                OnPropertyChanged();
            }
        }

        public DateTime? LastSuccess => _locationTracker?.LastSuccess;
        public DateTime? LastFailure => _locationTracker?.LastFailure;
        public DateTime? LastPing => _locationTracker?.LastPing;
        public Location LastTrackedLocation => _locationTracker?.LastTrackedLocation;
        public long? SuccessfulTracks => _locationTracker?.SuccessfulTracks;
        public long? FailedTracks => _locationTracker?.FailedTracks;
        /// <summary>
        /// This is a lifted comparison: with no tracker, FailedTracks is null and null &gt; 0 is
        /// false, so failures stay hidden; 3 failed tracks gives true.
        /// </summary>
        public bool IsFailedVisible => FailedTracks > 0;

        public string Version => AppInfo.VersionString;
        public string Build => AppInfo.BuildString;

        public string Environment
        {
            get => _environment;
            set
            {
                if (string.Equals(_environment, value, System.StringComparison.Ordinal)) return;
                _environment = value;
                OnPropertyChanged();
            }
        }

        public string LocationLog
        {
            get => _locationLog;
            set
            {
                if (string.Equals(_locationLog, value, System.StringComparison.Ordinal)) return;
                _locationLog = value;
                OnPropertyChanged();
            }
        }

        public bool DidUploadLogs
        {
            get => _didUploadLogs;
            set
            {
                if (_didUploadLogs == value) return;
                _didUploadLogs = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Names of the ScanMode members in declaration order, built as a new list on every read.
        /// </summary>
        public List<string> ScanModes => System.Enum.GetNames(typeof(ScanMode))
                                          .Select(x => x)
                                          .ToList();

        public ICommand ClearLogCommand { get; }
        public ICommand RestartServiceCommand { get; }
        public ICommand TestCrashCommand { get; }
        public ICommand UploadLogsCommand { get; }

        /// <summary>
        /// Leaves the tracker null, so the tracker-backed properties above return null, and no
        /// commands are created.
        /// </summary>
        public DebugViewModel()
        {
            //this is here for the design-time
        }

        public DebugViewModel(LocationTracker locationTracker,
                                   IBackgroundServiceHelper backgroundTrackingService,
                                   UserStore userStore,
                                   LogFileService loggingService,
                                   SettingsHelper settingsHelper,
                                   DialogService dialogService)
            : base(userStore, settingsHelper, dialogService)
        {
            _locationTracker = locationTracker;
            _backgroundTrackingService = backgroundTrackingService;
            _loggingService = loggingService;
            // Any tracker property change re-raises every derived property below, so bindings
            // re-read the tracker's current values.
            _locationTracker.PropertyChanged += OnLocationPropertyChanged;
            ClearLogCommand = new Command(ClearLocationLog);
            RestartServiceCommand = new Command(RestartService);
            TestCrashCommand = new Command(GenerateTestCrash);
            UploadLogsCommand = new Command(PublishLogs);
            Environment = Startup.Configuration["Environment"];
        }

        public void StartTimer()
        {
            IsAutoRefreshOn = true;
            Refresh();
            // Device.StartTimer keeps repeating while the callback returns true. The callback
            // returns the flag after refreshing, and returns false when the flag is already off or
            // Refresh throws; that ends the timer and leaves the flag as it was.
            Device.StartTimer(TimeSpan.FromSeconds(5), () =>
            {
                try
                {
                    if (IsAutoRefreshOn)
                    {
                        Refresh();
                        return IsAutoRefreshOn;
                    }
                }
                catch (Exception)
                {
                    // ignored
                }
                return false;
            });
        }

        public void StopTimer()
        {
            IsAutoRefreshOn = false;
        }

        /// <summary>
        /// Replaces LocationLog with the stored log text; the setter raises a change only when the
        /// text differs ordinally.
        /// </summary>
        public void Refresh()
        {
            LocationLog = LocalTrackingPersistanceService.GetLog();
        }

        /// <summary>
        /// The event args are not inspected, so which tracker property changed does not matter.
        /// </summary>
        private void OnLocationPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(LastSuccess));
            OnPropertyChanged(nameof(LastFailure));
            OnPropertyChanged(nameof(LastTrackedLocation));
            OnPropertyChanged(nameof(LastPing));
            OnPropertyChanged(nameof(SuccessfulTracks));
            OnPropertyChanged(nameof(FailedTracks));
            OnPropertyChanged(nameof(IsFailedVisible));
        }

        private void RestartService()
        {
            TrackEvent("Restart Background Services");
            // Stop runs before Start so the service ends up freshly started. The log is then
            // refreshed to show any entries written meanwhile.
            _backgroundTrackingService.Stop();
            _backgroundTrackingService.Start();
            Refresh();
        }

        private void ClearLocationLog()
        {
            // The log is refreshed right after deletion so LocationLog shows the stored log's new
            // contents instead of the deleted text.
            LocalTrackingPersistanceService.DeleteLocationlog();
            Refresh();
        }

        private void GenerateTestCrash()
        {
            Crashes.GenerateTestCrash();
        }

        private void PublishLogs()
        {
            _logger.Trace("Uploading logs manually");
            var logs = _loggingService.GetCompressedLogs();
            // The exception is created here, not thrown, and serves as the error of a
            // handled-error report. The compressed logs travel with the report as attachments, and
            // no extra properties are sent.
            Crashes.TrackError(new UploadLogsException("Uploaded logs"), null, logs);
            // Nothing in this class resets the flag, so it stays true for the life of the view
            // model after the first upload.
            DidUploadLogs = true;
            OnPropertyChanged(nameof(DidUploadLogs));
        }
    }
}
