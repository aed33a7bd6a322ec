/*
 * Collects pickup tag scans for the current stop and saves them along with the stop's other scan
 * data. Each barcode gets a "#Pickup" suffix and is added both to this screen's ScannedPickupCodes
 * and to the stop's ScanData.Loaded list, which StopService holds and the save sends. Undo removes
 * the newest code from both lists, but only when the two agree. After each change,
 * RaisePropertiesChanged refreshes the bindings and raises SummaryUpdated. SaveScanningAndPopAsync
 * posts the stop's ScanData and then closes the modal.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using MvvmHelpers;
using MvvmHelpers.Commands;
using Dorvetec.Driver.App.Enums;
using Dorvetec.Driver.App.Interfaces;
using Dorvetec.Driver.App.Resx;
using Dorvetec.Driver.App.Services;
using Dorvetec.Driver.App.Services.Settings;
using Dorvetec.Driver.App.Services.UI;
using System;
using Dorvetec.Driver.App.Models;
using static System.String;
using Microsoft.AppCenter.Crashes;

namespace Dorvetec.Driver.App.ViewModels.Delivery
{
    public class ScanPickupTagViewModel : ViewModelBase
    {
        private readonly DialogService _dialogService;
        private readonly StopService _stopService;
        private readonly IRouteApi _routeApi;
        /// <summary>
        /// Holds only the codes scanned on this screen; ScanData.Loaded may also hold codes this
        /// list lacks.
        /// </summary>
        private ObservableRangeCollection<string> scannedPickupCodes = new ObservableRangeCollection<string>();

        public EventHandler SummaryUpdated;

        public Stop CurrentStop => _stopService.CurrentStop;
        public bool UseFingerScanner => ScanMode == ScanMode.ExternalUnit;

        public ICommand UndoPreviousScanCommand { get; }
        public ICommand SaveScanningAndPopAsync { get; }

        public ObservableRangeCollection<string> ScannedPickupCodes
        {
            get => scannedPickupCodes;
            set
            {
                if (Equals(ScannedPickupCodes, value)) return;
                scannedPickupCodes = value;
                OnPropertyChanged(nameof(ScannedPickupCodes));
            }
        }

        private string currentBarcode;
        public string CurrentBarcode
        {
            get => currentBarcode;
            set
            {
                if (Equals(currentBarcode, value)) return;
                currentBarcode = value;
                OnPropertyChanged(nameof(CurrentBarcode));
            }
        }

        public ScanPickupTagViewModel(
            DialogService dialogService,
            StopService stopService,
            IRouteApi routeApi,
            UserStore userStore,
            SettingsHelper settingsHelper) : base(userStore, settingsHelper, dialogService)
        {
            _dialogService = dialogService;
            _stopService = stopService;
            _routeApi = routeApi;
            UndoPreviousScanCommand = new Command(RemoveLastScannedCode);
            SaveScanningAndPopAsync = new AsyncCommand(async () => await SaveAndPopAsync());
        }

        /// <summary>
        /// Leaves the services and both commands unset; members that use them need the other
        /// constructor.
        /// </summary>
        public ScanPickupTagViewModel()
        {
        }

        public void OnScanned(string barcode)
        {
            // The suffix is added before the duplicate check, so both lists hold suffixed codes.
            // Scanning "A1" twice stores "A1#Pickup" once, and the second scan returns with no
            // sound and no property update.
            barcode += "#Pickup";
            _logger.Trace("Begin barcode scanned");

            // A code already in either list is ignored, so a tag already in the stop's Loaded list
            // cannot be added again here.
            if (ScannedPickupCodes.Contains(barcode) || CurrentStop.PickupDelivery.ScanData.Loaded.Contains(barcode)) return;

            ScannedPickupCodes.Add(barcode);
            CurrentStop.PickupDelivery.ScanData.Loaded.Add(barcode);

            _logger.Info("Barcode {barcode} added to scanned", barcode);

            AudioUtil.Success();
            RaisePropertiesChanged();

            _logger.Trace("End barcode scanned");
        }

        private void RemoveLastScannedCode()
        {
            // Undo acts only when the newest entry of Loaded is also the newest code scanned here,
            // so a code appended to Loaded by other code is never removed from this screen. With
            // Loaded [B#Pickup, A#Pickup] and scanned [A#Pickup], both lists lose A#Pickup.
            if (CurrentStop.PickupDelivery.ScanData.Loaded.Last() == ScannedPickupCodes.Last())
            {
                _logger.Info("Removing last scanned code");
                CurrentStop.PickupDelivery.ScanData.Loaded.RemoveAt(CurrentStop.PickupDelivery.ScanData.Loaded.Count - 1);
                ScannedPickupCodes.RemoveAt(ScannedPickupCodes.Count - 1);
                RaisePropertiesChanged();
            }
        }

        /// <summary>
        /// On success the loading dialog stays up until PopModalAsync has closed the modal, and
        /// only then is it hidden.
        /// </summary>
        private async Task SaveAndPopAsync()
        {
            _logger.Trace("Begin save scandata loaded for pickup");

            _dialogService.ShowLoading(AppTranslations.Delivery_Saving);

            /* If the save fails, the driver is told and stays on the tag summary to save again */
            try
            {
                _logger.Info("Saving scandata for pickup {id}", CurrentStop.Id);
                // The whole ScanData is sent: the override fields and the Scanned list pass
                // through from the stop unchanged, and Loaded is the same list object the scans
                // were added to.
                await _routeApi.SaveScanningAsync(CurrentStop.Id, new DeliveryScanData
                {
                    Override = CurrentStop.PickupDelivery.ScanData.Override,
                    OverrideReason = CurrentStop.PickupDelivery.ScanData.OverrideReason,
                    Loaded = CurrentStop.PickupDelivery.ScanData.Loaded,
                    Scanned = CurrentStop.PickupDelivery.ScanData.Scanned
                });
            }
            catch (Exception e)
            {
                _logger.Warn(e, "Failed to save pickup scandata for delivery {id}", CurrentStop.Id);
                Crashes.TrackError(e);
                _dialogService.HideLoading();
                _dialogService.ShowToast(AppTranslations.Delivery_UpdateError);
                return;
            }

            await PopModalAsync();

            _dialogService.HideLoading();

            _logger.Trace("End save scandata");
        }

        /// <summary>
        /// Called after each scan and each undo so the bound list, undo command, scan mode and
        /// barcode refresh. SummaryUpdated then tells any subscriber.
        /// </summary>
        public void RaisePropertiesChanged()
        {
            _logger.Trace("Updating properties for {model}", nameof(ScanPickupTagViewModel));
            OnPropertyChanged(nameof(ScannedPickupCodes));
            OnPropertyChanged(nameof(UndoPreviousScanCommand));
            OnPropertyChanged(nameof(ScanMode));
            OnPropertyChanged(nameof(CurrentBarcode));
            SummaryUpdated?.Invoke(this, EventArgs.Empty);
        }
    }
}
