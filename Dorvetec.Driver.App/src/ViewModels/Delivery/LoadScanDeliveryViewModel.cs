/*
 * Runs a load-scanning screen in which a driver scans parcel barcodes one stop at a time, for
 * delivery stops that still need parcel scanning. Init picks a starting stop and rebuilds the
 * scanned lists from each stop's Loaded codes. OnScannedAsync adds new codes, while
 * DeleteParcelAsync and the undo command remove them. ScanNextDeliveryAsync uploads the current
 * stop's codes through IRouteApi and moves to the stop at the next lower index in
 * DeliveriesToScan, closing the modal when none is left. Two lists share the same entry objects:
 * ScannedCodes spans every stop, and CurrentDeliveryScannedCodes holds only the current stop's
 * entries, newest first.
 */
using AsyncAwaitBestPractices.MVVM;
using MvvmHelpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Dorvetec.Driver.App.Enums;
using Dorvetec.Driver.App.Interfaces;
using Dorvetec.Driver.App.Models;
using Dorvetec.Driver.App.Resx;
using Dorvetec.Driver.App.Services.Settings;
using Dorvetec.Driver.App.Services.UI;
using Dorvetec.Driver.App.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Microsoft.AppCenter.Crashes;

namespace Dorvetec.Driver.App.ViewModels.Delivery
{
    /// <summary>
    /// View model behind the load-scan modal. Init must run before scanning, because it sets
    /// CurrentStop and seeds both scanned lists.
    /// </summary>
    public class LoadScanDeliveryViewModel : ViewModelBase
    {
        private readonly DialogService _dialogService;
        private readonly StopService _stopService;
        private readonly IRouteApi _routeApi;
        /// <summary>
        /// Entries for every delivery stop. They are the same object references as those in
        /// _currentDeliveryScannedCodes, so Remove by reference works on both lists.
        /// </summary>
        private List<ParcelScanEntry> _scannedCodes = new List<ParcelScanEntry>();
        /// <summary>
        /// Entries for CurrentStop only. Index 0 is the newest scan because OnScannedAsync inserts
        /// there, and the undo command relies on that order.
        /// </summary>
        private ObservableRangeCollection<ParcelScanEntry> _currentDeliveryScannedCodes = new ObservableRangeCollection<ParcelScanEntry>();
        private Stop _currentStop;
        private string _currentBarcode;
        /// <summary>
        /// Last accepted barcode. OnScannedAsync ignores the same code arriving twice in a row. It
        /// is reset to "" after a delete, an undo or a stop change so the code can be scanned
        /// again.
        /// </summary>
        private string _LastScanned = "";
        private bool _useManualScanButton;
        /// <summary>
        /// Set while an upload is running so that OnScannedAsync ignores scans until the save ends.
        /// </summary>
        private bool _isSaving;
        /// <summary>
        /// required for scanning that did not scan new parcels, ie using shortcut to scan deliveries
        /// </summary>
        private bool _didScan;
        /// <summary>
        /// Set by DeleteParcelAsync so that the next ScanNextDeliveryAsync saves even when nothing
        /// new was scanned.
        /// </summary>
        private bool _didRemove;

        private ObservableRangeCollection<Stop> DeliveriesToScan
        {
            // A new collection is built on every read, so indexes always come from the stop
            // service's current Stops order. Stops for which SettingsHelper.SkipParcelScan returns
            // true are left out.
            get => new ObservableRangeCollection<Stop>(_stopService.Stops.Where(x => x.IsDelivery && !SettingsHelper.SkipParcelScan(x)));
        }
        /// <summary>
        /// used to update common information all scanning views
        /// 
        /// https://stackoverflow.com/questions/33388079/viewmodel-doesnt-notify-view-when-childvm-is-changed-on-mvvm-with-cross-platfor
        /// </summary>
        public event EventHandler SummaryUpdated;

        /// <summary>
        /// True only in ScanMode.ExternalUnit.
        /// </summary>
        public bool UseFingerScanner => ScanMode == ScanMode.ExternalUnit;
        /// <summary>
        /// All codes scanned
        /// </summary>
        public List<ParcelScanEntry> ScannedCodes
        {
            get => _scannedCodes;
            set
            {
                // Only replacing the list raises notifications. Adding or removing items in place
                // raises nothing, which is why callers follow such changes with
                // RaisePropertiesChanged.
                if (Equals(ScannedCodes, value))
                    return;

                _scannedCodes = value;
                OnPropertyChanged(nameof(TotalScannedParcels));
                OnPropertyChanged(nameof(ScannedCodes));
            }
        }
        /// <summary>
        /// scanned parcels for delivery currently sorted
        /// </summary>
        public ObservableRangeCollection<ParcelScanEntry> CurrentDeliveryScannedCodes
        {
            get => _currentDeliveryScannedCodes;
            set
            {
                if (Equals(CurrentDeliveryScannedCodes, value))
                    return;

                _currentDeliveryScannedCodes = value;
                OnPropertyChanged(nameof(UnplannedScannedParcels));
                OnPropertyChanged(nameof(TotalPlannedParcelsScanned));
                OnPropertyChanged(nameof(ScanProgress));
                OnPropertyChanged(nameof(ScannedParcelsForDelivery));
                OnPropertyChanged(nameof(CurrentDeliveryScannedCodes));
            }
        }
        /// <summary>
        /// parcels that are scanned for currentdelivery even if they are not planned
        /// </summary>
        public List<ParcelScanEntry> UnplannedScannedParcels => CurrentDeliveryScannedCodes.Where(x => CurrentStop == null || !(CurrentStop.PickupDelivery.ScanData?.Planned.Contains(x.ParcelId) ?? false))?.ToList();
        /// <summary>
        /// what parcels for current delivery has been scanned
        /// </summary>
        public int TotalPlannedParcelsScanned => CurrentDeliveryScannedCodes.Where(x => CurrentStop == null || (CurrentStop.PickupDelivery?.ScanData?.Planned.Contains(x.ParcelId) ?? false)).Count();
        /// <summary>
        /// all parcels that has been scanned
        /// </summary>
        public int TotalScannedParcels => ScannedCodes.Count;
        /// <summary>
        /// total parcels scanned for current delivery
        /// </summary>
        public int ScannedParcelsForDelivery => CurrentDeliveryScannedCodes.Count();
        /// <summary>
        /// current delivery to scan for
        /// </summary>
        public Stop CurrentStop
        {
            get => _currentStop;
            set
            {
                if (Equals(_currentStop, value))
                    return;

                _currentStop = value;
                OnPropertyChanged(nameof(UnplannedScannedParcels));
                OnPropertyChanged(nameof(TotalPlannedParcelsScanned));
                OnPropertyChanged(nameof(ScanProgress));
                OnPropertyChanged(nameof(TotalParcels));
                OnPropertyChanged(nameof(CurrentBarcodeExpected));
                OnPropertyChanged(nameof(CanGoBack));
                OnPropertyChanged(nameof(CurrentStop));
            }
        }
        /// <summary>
        /// Null when there is no current stop or it has no ScanData, which makes ScanProgress fall
        /// back to 0.
        /// </summary>
        public int? TotalParcels => CurrentStop?.PickupDelivery.ScanData?.Planned.Count();
        /// <summary>
        /// Fraction of planned parcels scanned. For example, 3 of 4 planned scanned gives 3 / 4 =
        /// 0.75. The result is 0 when no planned parcel is scanned yet or TotalParcels is null.
        /// </summary>
        public double ScanProgress => TotalPlannedParcelsScanned > 0 && TotalParcels.HasValue ? (double)TotalPlannedParcelsScanned / TotalParcels.Value : 0;
        /// <summary>
        /// current barcode being scanned
        /// </summary>
        public string CurrentBarcode
        {
            get => _currentBarcode;
            set
            {
                // An ordinal comparison, so codes differing only in case count as different.
                if (string.Equals(_currentBarcode, value, StringComparison.Ordinal))// this makes the label flicker barcode
                    return;

                _currentBarcode = value;
                OnPropertyChanged(nameof(CurrentBarcodeExpected));
                OnPropertyChanged(nameof(CurrentBarcode));
            }
        }
        /// <summary>
        /// if not expected, mark it red in ui.
        /// </summary>
        public bool CurrentBarcodeExpected => CurrentStop?.PickupDelivery?.ScanData?.Planned.Contains(CurrentBarcode) ?? false;
        public bool UseManualScanButton
        {
            get => _useManualScanButton;
            set
            {
                if (_useManualScanButton == value)
                    return;

                _useManualScanButton = value;
                OnPropertyChanged(nameof(UseManualScanButton));
            }
        }
        /// <summary>
        /// if will set current delivery to next descending in list, ie if deliveries is 2,1 sets it too 1
        /// </summary>
        public bool CanGoBack => CurrentStop == null || DeliveriesToScan.IndexOf(CurrentStop) < DeliveriesToScan.Count() - 1;

        /// <summary>
        /// Async because moving on may confirm with the driver, upload and close the modal.
        /// </summary>
        public IAsyncCommand ScanNextCommand { get; }
        public ICommand ScanPreviousCommand { get; }
        public ICommand UndoPreviousScanCommand { get; }

        public LoadScanDeliveryViewModel(
            DialogService dialogService,
            StopService stopService,
            IRouteApi routeApi,
            SettingsHelper settingsHelper,
            UserStore userStore) : base(userStore, settingsHelper, dialogService)
        {
            _dialogService = dialogService;
            _stopService = stopService;
            _routeApi = routeApi;

            ScanNextCommand = new AsyncCommand(ScanNextDeliveryAsync);
            ScanPreviousCommand = new Command(ScanPreviousDelivery);
            // Undo removes the newest entry of the current stop (index 0) from both lists and
            // takes _LastScanned out of ScanData.Scanned. It does nothing when the current stop
            // has no entries. It sets no flag, but the next ScanNextDeliveryAsync still saves when
            // the remaining codes differ from Loaded, through its set comparison.
            UndoPreviousScanCommand = new Command(() => {
                _logger.Trace("Beging undo last scanned command");
                if (CurrentDeliveryScannedCodes.Any())
                {
                    _logger.Info("Removing scanned code {scannedCode} from {scannedCodes}, and {currentDeliveryCode} from {currentDeliveryScannedCodes}",
                        ScannedCodes.ElementAt(ScannedCodes.Count - 1).ParcelId, nameof(ScannedCodes),
                        CurrentDeliveryScannedCodes.ElementAt(0), nameof(CurrentDeliveryScannedCodes));

                    ScannedCodes.Remove(CurrentDeliveryScannedCodes.ElementAt(0));
                    CurrentDeliveryScannedCodes.RemoveAt(0);

                    // Scanned is changed only while _LastScanned still holds a code. After the
                    // reset below, a second undo removes list entries but leaves Scanned alone.
                    if (CurrentStop.PickupDelivery.ScanData != null && CurrentStop.PickupDelivery.ScanData.Scanned.Contains(_LastScanned))
                        CurrentStop.PickupDelivery.ScanData.Scanned.Remove(_LastScanned);

                    _LastScanned = "";
                    RaisePropertiesChanged();
                }

                _logger.Trace("End undo last scanned command");
            });
        }

        public LoadScanDeliveryViewModel()
        {
            // this is required for xaml previewer to work
            // since previwer uses a empty constructor for viewmodel
        }

        /// <summary>
        /// Rebuilds the whole screen state from the stops' stored scan data, discarding any
        /// in-memory entries.
        /// </summary>
        public void Init()
        {
            _logger.Trace("Begin initating {ViewModel}", nameof(LoadScanDeliveryViewModel));
            AudioUtil.Success();
            ScannedCodes.Clear();
            // Picks the highest-SortOrder stop that is not fully loaded. For example, planned
            // {A,B} with loaded {A} gives an intersection count of 1, not 2, so that stop
            // qualifies. When every stop is complete, CurrentStop is null and OnScannedAsync
            // ignores all scans.
            CurrentStop = DeliveriesToScan
                .Where(x => x.PickupDelivery.ScanData == null 
                        || x.PickupDelivery.ScanData.Loaded.Count == 0
                        || x.PickupDelivery.ScanData.Planned.Intersect(x.PickupDelivery.ScanData.Loaded).Count() != x.PickupDelivery.ScanData.Planned.Count())
                .OrderByDescending(x => x.SortOrder)
                .FirstOrDefault();

            // Codes already in Loaded count as scanned, so parcels loaded in an earlier session
            // show up again and are rejected as duplicates.
            foreach (var delivery in DeliveriesToScan.Where(x => x.PickupDelivery.ScanData != null))
                ScannedCodes.AddRange(delivery.PickupDelivery.ScanData.Loaded.Select(x => new ParcelScanEntry
                {
                    Stop = delivery,
                    ParcelId = x
                }));

            CurrentDeliveryScannedCodes.Clear();
            // Stops are matched by reference, so entries must point to the same Stop objects as
            // the stop service's list.
            CurrentDeliveryScannedCodes.AddRange(ScannedCodes.Where(x => x.Stop == CurrentStop), System.Collections.Specialized.NotifyCollectionChangedAction.Add);

            RaisePropertiesChanged();
            _logger.Trace("End initiating {ViewModel}", nameof(LoadScanDeliveryViewModel));
        }

        public async Task OnScannedAsync(string barcode)
        {
            // Scans are ignored without a current stop, during a save, or when the code repeats
            // the last accepted barcode.
            if (CurrentStop != null
                && _LastScanned != barcode
                && !_isSaving)
            {
                _logger.Trace("Begin barcocde scanned");
                _LastScanned = barcode;
                _didScan = true;
                // Duplicates are checked across all stops, not only the current one. _LastScanned
                // is already set, so scanning the same code again right away is ignored silently
                // instead of showing the toast again.
                if (ScannedCodes.FirstOrDefault(x => x.ParcelId == barcode) != null)
                {
                    Vibration.Vibrate(100);
                    _dialogService.ShowToast(AppTranslations.LoadScanView_ParcelAlreadyScannedError);
                    _logger.Info("barcode {barCode} is already scanned", _LastScanned);
                    return;
                }

                // A code not planned for this stop needs the driver's confirmation. Declining
                // returns before the code is added, though _LastScanned already holds it.
                if (!(CurrentStop.PickupDelivery.ScanData?.Planned?.Contains(barcode) ?? false))
                {
                    AudioUtil.Warn();
                    if (!await _dialogService.ConfirmAsync(AppTranslations.common_Confirm, barcode + " " + AppTranslations.LoadScanView_WrongStopScannedError))
                        return;
                    UnplannedScannedParcels.Add(new ParcelScanEntry { Stop = CurrentStop, ParcelId = barcode });
                }

                var entry = new ParcelScanEntry
                {
                    Stop = CurrentStop,
                    ParcelId = barcode
                };
                _logger.Info("Adding scanned code {barCode} to delivery {id}", barcode, CurrentStop.Id);
                ScannedCodes.Add(entry);
                // Inserted at the front so the newest scan is shown first and is the one undo
                // removes.
                CurrentDeliveryScannedCodes.Insert(0, entry);
                RaisePropertiesChanged();
                AudioUtil.Success();
                _logger.Trace("End barcode scanned");
            }
        }

        /// <summary>
        /// this goes to next delivery for scanning, and saves the scan data if it has scanned anything
        /// </summary>
        /// <returns></returns>
        private async Task ScanNextDeliveryAsync()
        {
            _logger.Trace("Begin try to go to next Delivery up for scanning");
            // The first confirmation covers leaving a stop with no scans. The second one below
            // applies only when a save is about to happen.
            if (ScannedParcelsForDelivery == 0
                && !await _dialogService.ConfirmAsync(AppTranslations.common_Confirm, AppTranslations.LoadScanView_ParcelsMissingError))
            {
                _logger.Info("Scanned codes for CurrentDelivery {id} is {scannedCount}, returning.", CurrentStop?.Id, ScannedParcelsForDelivery);
                return;
            }

            // Saving happens when a scan or delete occurred since the last save, or when the stop's
            // scans differ from its Loaded list (changes made before going back to an earlier
            // stop). Moving through untouched stops sends nothing to the server.
            if (_didRemove || _didScan
                || (CurrentStop != null && !new HashSet<string>(CurrentDeliveryScannedCodes.Select(x => x.ParcelId)).SetEquals(CurrentStop.PickupDelivery.ScanData?.Loaded ?? new List<string>())))
            {
                // Confirms that an empty scan list should be saved, which would clear Loaded for
                // this stop.
                if (ScannedParcelsForDelivery == 0
                    && !await _dialogService.ConfirmAsync(AppTranslations.common_Confirm, AppTranslations.LoadScanView_NoParcelsScannedError))
                {
                    _logger.Info("Scanned codes for CurrentDelivery {id} is {scannedCount}, returning.", CurrentStop?.Id, ScannedParcelsForDelivery);
                    return;
                }
                // The flags are cleared before uploading. The failure path sets _didScan again, so
                // the stop is saved on the next attempt.
                _didScan = false;
                _didRemove = false;

                // Creates ScanData and Loaded when missing, so the assignment and upload below
                // never work on null.
                CurrentStop.PickupDelivery.ScanData ??= new DeliveryScanData();
                if (CurrentStop.PickupDelivery.ScanData.Loaded == null)
                    CurrentStop.PickupDelivery.ScanData.Loaded = new List<string>();

                // Loaded becomes the current stop's scanned codes (which Init seeded from Loaded)
                // before the upload. This local state stays changed even if the save below fails.
                CurrentStop.PickupDelivery.ScanData.Loaded = CurrentDeliveryScannedCodes.Select(x => x.ParcelId).ToList();
                _dialogService.ShowLoading(AppTranslations.common_Saving);
                _isSaving = true;
                try
                {
                    // Sends the whole ScanData object, including Planned and Scanned, not only the
                    // Loaded codes.
                    await _routeApi.SaveScanningAsync(CurrentStop.Id, CurrentStop.PickupDelivery.ScanData);
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "Failed posting scandata for delivery");
                    Crashes.TrackError(ex);
                    // The driver is told and stays on this stop, which is saved again on the next try.
                    _didScan = true;
                    _isSaving = false;
                    _dialogService.HideLoading();
                    _dialogService.ShowToast(AppTranslations.Delivery_UpdateError);
                    return;
                }
                _isSaving = false;
                _dialogService.HideLoading();
            }

            if (CurrentStop != null)
            {
                // set current delivery to next delivery, and update CurrentDeliveryScanned codes from all ScannedCodes.
                var nextDeliveryIndex = DeliveriesToScan.IndexOf(CurrentStop) - 1;
                // Cleared first so that an out-of-range index leaves it null. For example, with
                // three stops the current stop at index 2 moves to index 1, while the one at index
                // 0 gives -1 and the modal closes.
                CurrentStop = null;
                try
                {
                    // Keeps the index within 0 to Count - 1 before reading the element.
                    if (nextDeliveryIndex >= 0 && nextDeliveryIndex <= DeliveriesToScan.Count - 1)
                        CurrentStop = DeliveriesToScan.ElementAtOrDefault(nextDeliveryIndex);
                }
                catch (ArgumentOutOfRangeException ex)
                {
                    _logger.Warn(ex, "failed setting next delivery, this is intended if there are no more deliveries to scan");
                    CurrentStop = null;
                }
               
            }

            // No next stop means scanning is finished, so the modal is dismissed.
            if (CurrentStop == null)
            {
                _logger.Trace("Closing scan modal");
                await PopModalAsync();
            }
            else
            {
                UnplannedScannedParcels.Clear();
                CurrentDeliveryScannedCodes.Clear();
                // Refills the list for the new stop from ScannedCodes, which keeps entries of
                // every stop across navigation.
                CurrentDeliveryScannedCodes.AddRange(ScannedCodes.Where(x => x.Stop == CurrentStop), System.Collections.Specialized.NotifyCollectionChangedAction.Add);
                RaisePropertiesChanged();
                _LastScanned = "";
                // A double vibration tells the driver that the stop changed without looking at the
                // screen.
                Vibration.Vibrate(100);
                await Task.Delay(100);
                Vibration.Vibrate(100);
            }
            _logger.Trace("End try go to next delivery for scanning");
        }

        /// <summary>
        /// will set current delivery to Previous one in list, ie one high in list CanGoBack needs to return true for this to work
        /// </summary>
        private void ScanPreviousDelivery()
        {
            // IndexOf returns -1 when CurrentStop is null or no longer listed. The check then
            // passes for any non-empty list, and the stop at index 0 is selected.
            var deliveryIndex = DeliveriesToScan.IndexOf(CurrentStop);
            if (deliveryIndex < (DeliveriesToScan.Count() - 1))
            {
                _logger.Info("Setting {currentDelivery} to previous delivery", nameof(CurrentStop));
                // Moving back does not save and clears no flags. Changes left on the other stop
                // are caught later by ScanNextDeliveryAsync comparing its codes with Loaded.
                CurrentStop = DeliveriesToScan.ElementAtOrDefault(deliveryIndex + 1);

                CurrentDeliveryScannedCodes.Clear();
                CurrentDeliveryScannedCodes.AddRange(ScannedCodes.Where(x => x.Stop == CurrentStop));
                RaisePropertiesChanged();
                _logger.Info("{currentDelivery} set to previous delivery id {}", nameof(CurrentStop), CurrentStop?.Id);
            }
        }

        /// <summary>
        /// Removes one chosen entry after confirmation. A null entry is only logged and then
        /// ignored.
        /// </summary>
        public async Task DeleteParcelAsync(ParcelScanEntry entry)
        {
            _logger.Trace("Delete selected scanned code {scannedCode}", entry?.ParcelId);
            if (entry == null)
                return;

            if (await _dialogService.ConfirmAsync(AppTranslations.common_Confirm, AppTranslations.LoadScanView_Delete + " " + entry.ParcelId + "?"))
            {
                // Removal is by reference, so the entry must come from these lists and not be a
                // new object with the same ParcelId.
                ScannedCodes.Remove(entry);
                CurrentDeliveryScannedCodes.Remove(entry);
                _LastScanned = "";
                // Marks the stop as changed so the next ScanNextDeliveryAsync uploads it even with
                // no new scans.
                _didRemove = true;
                RaisePropertiesChanged();
            }
        }

        /// <summary>
        /// as this ViewModel has scanner functionality, the Scanner view needs to know when it updates
        /// </summary>
        public void RaisePropertiesChanged()
        {
            _logger.Trace("Updating properties for {model}", nameof(LoadScanDeliveryViewModel));
            // Raises the derived counters that in-place list changes do not notify. CurrentStop
            // and CanGoBack are raised only by the CurrentStop setter.
            OnPropertyChanged(nameof(TotalScannedParcels));
            OnPropertyChanged(nameof(ScannedParcelsForDelivery));
            OnPropertyChanged(nameof(ScanProgress));
            OnPropertyChanged(nameof(UnplannedScannedParcels));
            OnPropertyChanged(nameof(TotalPlannedParcelsScanned));
            OnPropertyChanged(nameof(ScanMode));
            OnPropertyChanged(nameof(CurrentBarcode));
            OnPropertyChanged(nameof(CurrentBarcodeExpected));
            // Lets the other scanning views refresh their shared summary after every change.
            SummaryUpdated?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// entry used for allowing DI into Converters for LoadScanDelivery view
    /// </summary>
    public class ParcelScanEntry
    {
        /// <summary>
        /// Compared by reference when ScannedCodes is filtered into the current stop's list.
        /// </summary>
        public Stop Stop { get; set; }
        public string ParcelId { get; set; }
    }
}
