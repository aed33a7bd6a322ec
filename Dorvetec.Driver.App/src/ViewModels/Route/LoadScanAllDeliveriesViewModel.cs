/*
 * Tracks a loading scan of every parcel planned for the delivery stops held by StopService, and
 * saves the results through IRouteApi. The constructor builds PlannedParcels and ScannedParcels
 * from each delivery stop's Planned and Loaded barcode lists, and records which deliveries are
 * already complete. OnScannedAsync checks a barcode, adds it both to ScannedParcels and to the
 * owning stop's Loaded list, then calls SaveFullyLoadedDeliveries. That method saves each newly
 * complete delivery and closes the modal once every planned parcel is scanned and saved.
 * SaveScanData instead saves every delivery with at least one scan, and closes the modal only if
 * every save succeeds.
 */
using AsyncAwaitBestPractices.MVVM;
using Microsoft.AppCenter.Crashes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Dorvetec.Driver.App.Enums;
using Dorvetec.Driver.App.Interfaces;
using Dorvetec.Driver.App.Models;
using Dorvetec.Driver.App.Resx;
using Dorvetec.Driver.App.Services;
using Dorvetec.Driver.App.Services.Settings;
using Dorvetec.Driver.App.Services.UI;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Dorvetec.Driver.App.ViewModels.Route
{
    public class LoadScanAllDeliveriesViewModel : ViewModelBase
    {
        private readonly DialogService _dialogService;
        private readonly StopService _stopService;
        private readonly IRouteApi _routeApi;
        /// <summary>
        /// One entry per planned barcode across all delivery stops, each paired with the id of the
        /// stop it came from.
        /// </summary>
        private List<ParcelEntry> _plannedParcels;
        private string _currentBarcode;
        public event EventHandler SummaryUpdated;

        public bool UseFingerScanner => ScanMode == ScanMode.ExternalUnit;

        public List<ParcelEntry> PlannedParcels
        {
            get => _plannedParcels;
            set
            {
                // List equality here is by reference, so a list changed in place never gets past
                // this check. Code that calls Add or RemoveAt on the list calls
                // RaisePropertiesChanged instead.
                if (Equals(PlannedParcels, value))
                {
                    return;
                }

                _plannedParcels = value;
                // CodesToScan, ScanProgress and CurrentBarcodeExpected are all computed from this
                // list, so they are announced with it.
                OnPropertyChanged(nameof(CodesToScan));
                OnPropertyChanged(nameof(ScanProgress));
                OnPropertyChanged(nameof(CurrentBarcodeExpected));
                OnPropertyChanged(nameof(PlannedParcels));
            }
        }

        public List<string> PlannedScannedCodes
        {
            get
            {
                // Each call returns a new list of scanned barcodes in scan order, and an empty
                // list when nothing is scanned.
                if (ScannedParcels.Count == 0)
                {
                    return new List<string>();
                }

                return ScannedParcels.ConvertAll(x => x.Barcode);
            }
        }

        /// <summary>
        /// Except is a set difference, so duplicate planned barcodes collapse. For example, planned
        /// A, B, A with B scanned yields just [A].
        /// </summary>
        public List<string> CodesToScan =>
            PlannedParcels.Select(x => x.Barcode).Except(ScannedParcels.Select(x => x.Barcode)).ToList();

        /// <summary>
        /// Ids of deliveries whose planned barcodes are all in Loaded and that count as handled.
        /// This covers deliveries that were complete when the view model was built and deliveries
        /// saved since, so SaveFullyLoadedDeliveries sends each one once.
        /// </summary>
        private List<string> FullyLoadedStopIds { get; } = new List<string>();

        public List<ParcelEntry> ScannedParcels
        {
            get => _scannedParcels;
            set
            {
                if (Equals(ScannedParcels, value))
                {
                    return;
                }

                _scannedParcels = value;
                OnPropertyChanged(nameof(PlannedScannedCodes));
                OnPropertyChanged(nameof(CodesToScan));
                OnPropertyChanged(nameof(ScanProgress));
                OnPropertyChanged(nameof(ScannedParcels));
            }
        }

        public ICommand UndoPreviousScanCommand { get; }
        public IAsyncCommand SaveScanningCommand { get; }

        public double ScanProgress => GetScanProgress();

        public string CurrentBarcode
        {
            get => _currentBarcode;
            set
            {
                if (string.Equals(_currentBarcode, value, StringComparison.Ordinal))
                {
                    return;
                }

                _currentBarcode = value;
                OnPropertyChanged(nameof(CurrentBarcodeExpected));
                OnPropertyChanged(nameof(CurrentBarcode));
            }
        }

        /// <summary>
        /// Uses ordinal string equality, so case differences make a barcode unexpected.
        /// </summary>
        public bool CurrentBarcodeExpected => PlannedParcels.Any(x => x.Barcode == CurrentBarcode);
        public Models.Route CurrentRoute { get; }
        /// <summary>
        /// The initializer runs before either constructor body, so ScannedParcels is an empty list
        /// even through the parameterless constructor.
        /// </summary>
        private List<ParcelEntry> _scannedParcels = new List<ParcelEntry>();

        public LoadScanAllDeliveriesViewModel()
        {
        }

        public LoadScanAllDeliveriesViewModel(
            DialogService dialogService,
            StopService stopService,
            IRouteApi routeApi,
            UserStore userStore,
            SettingsHelper settingsHelper)
            : base(userStore, settingsHelper, dialogService)
        {
            _dialogService = dialogService;
            _stopService = stopService;
            _routeApi = routeApi;
            // A stop with three planned barcodes contributes three entries, each carrying that
            // stop's id.
            PlannedParcels = _stopService.Stops
                .Where(x => x.IsDelivery)
                .SelectMany(x => x.PickupDelivery.ScanData.Planned.Select(sd => new ParcelEntry
                {
                    DeliveryId = x.Id,
                    Barcode = sd
                }))
                .ToList();

            // Built from barcodes already in Loaded, so reopening the view resumes earlier scans.
            ScannedParcels = _stopService.Stops
                .Where(x => x.IsDelivery)
                .SelectMany(x => x.PickupDelivery.ScanData.Loaded.Select(sd => new ParcelEntry
                {
                    DeliveryId = x.Id,
                    Barcode = sd
                }))
                .ToList();

            // Deliveries that are complete on entry are treated as already saved and are not sent
            // again by SaveFullyLoadedDeliveries.
            FullyLoadedStopIds = GetFullyLoadedDeliveryIds().ToList();
            CurrentRoute = _stopService.CurrentRoute;
            UndoPreviousScanCommand = new Command(() =>
            {
                _logger.Trace("Executing undo last scanned command");
                // Removes the entry and its barcode from the stop's Loaded list; a delivery that
                // was saved keeps its id in FullyLoadedStopIds.
                if (ScannedParcels.Any())
                {
                    // The last entry is the most recent scan, because OnScannedAsync appends to
                    // the end.
                    var lastScanned = ScannedParcels[ScannedParcels.Count - 1];
                    ScannedParcels.RemoveAt(ScannedParcels.Count - 1);
                    // List.Remove drops only the first matching barcode in Loaded.
                    _stopService.Stops.First(x => x.IsDelivery && x.Id == lastScanned.DeliveryId).PickupDelivery.ScanData.Loaded.Remove(lastScanned.Barcode);
                    RaisePropertiesChanged();
                }
            });

            SaveScanningCommand = new AsyncCommand(SaveScanData);
        }

        public async Task OnScannedAsync(string barcode)
        {
            // A barcode that is not planned gives a warning sound and a toast, and nothing is
            // recorded.
            if (!PlannedParcels.Select(x => x.Barcode).Contains(barcode))
            {
                AudioUtil.Warn();
                _dialogService.ShowToast(AppTranslations.LoadScanAllDeliveriesView_ParcelNotPlanned, false);
                return;
            }
            _logger.Trace("Begin barcocde scanned");

            // A barcode that is already scanned is refused with a vibration, so each barcode
            // appears once per session.
            if (ScannedParcels.Find(x => x.Barcode == barcode) != null)
            {
                Vibration.Vibrate(100);
                _dialogService.ShowToast(AppTranslations.LoadScanView_ParcelAlreadyScannedError, false);
                _logger.Info("barcode {barCode} is already scanned", barcode);
                return;
            }

            // FindMatchingDeliveryId returns the first delivery stop whose Planned list holds the
            // barcode, so a barcode planned on two deliveries is credited to the earlier stop.
            var parcelEntry = new ParcelEntry
            {
                DeliveryId = FindMatchingDeliveryId(barcode),
                Barcode = barcode
            };

            // Both the entry list and the stop's Loaded list are updated together, so undo and the
            // completeness checks see the same state.
            ScannedParcels.Add(parcelEntry);
            _stopService.Stops
                .First(x => x.IsDelivery && x.Id == parcelEntry.DeliveryId)
                .PickupDelivery.ScanData.Loaded.Add(parcelEntry.Barcode);

            RaisePropertiesChanged();
            AudioUtil.Success();
            _logger.Trace("End barcode scanned");

            await SaveFullyLoadedDeliveries();
        }



        private string FindMatchingDeliveryId(string barcode)
        {
            return _stopService.Stops.FirstOrDefault(x => x.IsDelivery && x.PickupDelivery.ScanData.Planned.Contains(barcode))
                ?.Id;
        }

        /// <summary>
        /// Raises change events for lists that were mutated in place, then fires SummaryUpdated so
        /// listeners can refresh.
        /// </summary>
        public void RaisePropertiesChanged()
        {
            _logger.Trace("Updating properties for {model}", nameof(LoadScanAllDeliveriesViewModel));
            OnPropertyChanged(nameof(ScannedParcels));
            OnPropertyChanged(nameof(CodesToScan));
            OnPropertyChanged(nameof(ScanProgress));
            OnPropertyChanged(nameof(ScanMode));
            OnPropertyChanged(nameof(CurrentBarcode));
            OnPropertyChanged(nameof(CurrentBarcodeExpected));
            SummaryUpdated?.Invoke(this, EventArgs.Empty);
        }

        public async Task SaveFullyLoadedDeliveries()
        {
            // This query is deferred and is evaluated again in the loop and in the final check, so
            // both see the current Loaded lists. A delivery with no planned barcodes counts as
            // fully loaded.
            var fullyLoadedDeliveries = _stopService.Stops
                .Where(s => s.IsDelivery && !s.PickupDelivery.ScanData.Planned.Except(s.PickupDelivery.ScanData.Loaded).Any());

            // On a successful save the id is added and later calls skip it. On a failure the id
            // stays out, so the next scan retries that delivery.
            foreach (var fullyLoadedStop in
                fullyLoadedDeliveries.Where(x => !FullyLoadedStopIds.Contains(x.Id)))
            {
                // The loader is shown once per delivery being saved and hidden once after the
                // loop.
                _dialogService.ShowLoading(AppTranslations.common_Saving);
                try
                {
                    await _routeApi.SaveScanningAsync(fullyLoadedStop.Id, fullyLoadedStop.PickupDelivery.ScanData);
                    FullyLoadedStopIds.Add(fullyLoadedStop.Id);
                }
                catch (Exception e)
                {
                    Crashes.TrackError(e);
                    _dialogService.ShowToast(AppTranslations.Delivery_UpdateError);
                }
            }

            RaisePropertiesChanged();

            _dialogService.HideLoading();
            // The modal stays open while a fully loaded delivery is not saved, so it can be saved
            // again.
            if (AreAllPlannedParcelsScanned() && fullyLoadedDeliveries.All(x => FullyLoadedStopIds.Contains(x.Id)))
            {
                await PopModalAsync();
            }
        }

        /// <summary>
        /// Returns true when every planned barcode has a scan, including when nothing is planned.
        /// </summary>
        private bool AreAllPlannedParcelsScanned()
        {
            return !PlannedParcels.Select(x => x.Barcode).Except(ScannedParcels.Select(x => x.Barcode)).Any();
        }

        /// <summary>
        /// Uses the same completeness test as SaveFullyLoadedDeliveries. The constructor
        /// materializes the result.
        /// </summary>
        private IEnumerable<string> GetFullyLoadedDeliveryIds()
        {
            return _stopService.Stops
                .Where(s =>
                    s.IsDelivery && !s.PickupDelivery.ScanData.Planned.Except(s.PickupDelivery.ScanData.Loaded).Any())
                .Select(d => d.Id);
        }

        public async Task SaveScanData()
        {
            // Selects delivery stops with at least one planned barcode among the scanned codes.
            var deliveryModelsUsed = _stopService.Stops
                .Where(stop => stop.IsDelivery
                               && stop.PickupDelivery.ScanData.Planned.Any(planned =>
                                   ScannedParcels.Select(scanned => scanned.Barcode)
                                       .Contains(planned)))
                .ToList();

            foreach (var delivery in deliveryModelsUsed)
            {
                // Loaded becomes the delivery's scans as listed here, so codes OnScannedAsync has
                // already added are not sent twice, and undone scans are dropped.
                delivery.PickupDelivery.ScanData.Loaded =
                    ScannedParcels.Where(x => x.DeliveryId == delivery.Id).Select(x => x.Barcode).ToList();

                try
                {
                    // Stops at the first failure. Deliveries saved before it stay saved, later
                    // ones are not sent, and the modal stays open.
                    await _routeApi.SaveScanningAsync(delivery.Id, delivery.PickupDelivery.ScanData);
                }
                catch (Exception e)
                {
                    Crashes.TrackError(e);
                    _dialogService.ShowToast(AppTranslations.Delivery_UpdateError);
                    return;
                }
            }


            await PopModalAsync();
        }

        private double GetScanProgress()
        {
            // Counts only scans whose barcode is planned. For example, four planned and three
            // valid scans give 0.75.
            var numberOfValidScans =
                ScannedParcels.Count(sp => PlannedParcels.Select(x => x.Barcode).Contains(sp.Barcode));
            // Also guards against dividing by zero when nothing is planned.
            if (numberOfValidScans <= 0 || PlannedParcels.Count == 0)
            {
                return 0d;
            }

            return (double)numberOfValidScans / PlannedParcels.Count;
        }
    }

    /// <summary>
    /// Links a scanned or planned barcode to the delivery stop id it belongs to.
    /// </summary>
    public class ParcelEntry
    {
        public string DeliveryId { get; set; }
        public string Barcode { get; set; }
    }
}
