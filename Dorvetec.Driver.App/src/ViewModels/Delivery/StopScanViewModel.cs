/*
 * Drives a parcel scanning screen for the current stop. The stop's action picks which two lists of
 * its scan data are compared: Scanned against Loaded when delivering, and Loaded against Planned
 * when loading. Init must run first; it makes sure scan data exists and fills ParcelsLeft with the
 * expected parcels not yet scanned. Each OnScannedAsync call records a barcode, asks for an
 * override reason when the barcode is unexpected and an override is required, shrinks ParcelsLeft
 * and refreshes the derived totals. Saving, by command or automatically once every expected parcel
 * is in, sends the scan data through the route API and closes the screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using AsyncAwaitBestPractices.MVVM;
using Microsoft.AppCenter.Crashes;
using MvvmHelpers;
using Dorvetec.Driver.App.Enums;
using Dorvetec.Driver.App.Extensions;
using Dorvetec.Driver.App.Interfaces;
using Dorvetec.Driver.App.Models;
using Dorvetec.Driver.App.Resx;
using Dorvetec.Driver.App.Services;
using Dorvetec.Driver.App.Services.Settings;
using Dorvetec.Driver.App.Services.UI;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Dorvetec.Driver.App.ViewModels.Delivery
{
    /// <summary>
    /// Every computed property here reads CurrentStop live and has no setter that raises change
    /// notices, so the bindings only refresh when RaisePropertiesChanged runs after each change to
    /// the scan lists.
    /// </summary>
    public class StopScanViewModel : ViewModelBase
    {
        private readonly DialogService _dialogService;
        private readonly StopService _stopService;
        private readonly IRouteApi _routeApi;
        private string _currentBarcode;

        /// <summary>
        /// Expected parcels still to be scanned. Init fills it, a scan removes the barcode from it,
        /// and undo puts an expected barcode back.
        /// </summary>
        public ObservableRangeCollection<string> ParcelsLeft
        {
            get => _parcelsLeft; set
            {
                if (Equals(ParcelsLeft, value)) return;
                _parcelsLeft = value;
                OnPropertyChanged();
            }
        }
        public Stop CurrentStop => _stopService.CurrentStop;
        /// <summary>
        /// True only when the ScanMode inherited from the base class is ExternalUnit.
        /// </summary>
        public bool UseFingerScanner => ScanMode == ScanMode.ExternalUnit;
        public int TotalExpectedParcels
        {
            get
            {
                // When delivering, entries containing "#Pickup" are left out of the expected
                // count. For example, Loaded = ["A", "B", "C#Pickup"] gives 2. Any other action
                // gives 0.
                return CurrentStop.GetStopAction() switch
                {
                    "delivering" => CurrentStop.PickupDelivery.ScanData?.Loaded?.Count(x => !x.Contains("#Pickup")) ?? 0,
                    "loading" => CurrentStop.PickupDelivery.ScanData?.Planned?.Count ?? 0,
                    _ => 0,
                };
            }
        }
        public int TotalExpectedScanned
        {
            get
            {
                // Counts only the scans that match an expected entry, so unexpected barcodes never
                // raise this total. When loading, the scanned list is Loaded and the expected list
                // is Planned.
                return CurrentStop.GetStopAction() switch
                {
                    "delivering" => CurrentStop.PickupDelivery.ScanData.Scanned.Count(x => CurrentStop.PickupDelivery.ScanData.Loaded.Contains(x)),
                    "loading" => CurrentStop.PickupDelivery.ScanData.Loaded.Count(x => CurrentStop.PickupDelivery.ScanData.Planned.Contains(x)),
                    _ => 0,
                };
            }
        }
        public List<string> UnexpectedScannedParcels
        {
            get
            {
                // The complement of TotalExpectedScanned: the scanned entries that are missing
                // from the expected list, built fresh as a new list on each read.
                return CurrentStop.GetStopAction() switch
                {
                    "delivering" => CurrentStop.PickupDelivery.ScanData.Scanned.Where(x => !CurrentStop.PickupDelivery.ScanData.Loaded.Contains(x)).ToList(),
                    "loading" => CurrentStop.PickupDelivery.ScanData.Loaded.Where(x => !CurrentStop.PickupDelivery.ScanData.Planned.Contains(x)).ToList(),
                    _ => new List<string>(),
                };
            }
        }
        public string CurrentBarcode
        {
            get => _currentBarcode; set
            {
                if (string.Equals(_currentBarcode, value, StringComparison.Ordinal)) return;
                _currentBarcode = value;
                // CurrentBarcodeExpected is derived from this value, so its change notice is
                // raised together with this one.
                OnPropertyChanged(nameof(CurrentBarcodeExpected));
                OnPropertyChanged(nameof(CurrentBarcode));
            }
        }
        public bool CurrentBarcodeExpected
        {
            get
            {
                // Tests the barcode against the same expected list the totals use: Loaded when
                // delivering, Planned when loading.
                return CurrentStop.GetStopAction() switch
                {
                    "delivering" => CurrentStop.PickupDelivery.ScanData.Loaded.Contains(CurrentBarcode),
                    "loading" => CurrentStop.PickupDelivery.ScanData.Planned.Contains(CurrentBarcode),
                    _ => false,
                };
            }
        }
        /// <summary>
        /// A fraction from 0 to 1 for a progress bar. For example, 3 scanned of 4 expected gives
        /// 0.75, and nothing scanned gives 0 without dividing.
        /// </summary>
        public double ScanProgress => TotalExpectedScanned <= 0 ? 0 : (double)TotalExpectedScanned / TotalExpectedParcels;
        /// <summary>
        /// True when parcels are expected and every one of them is scanned.
        /// </summary>
        private bool AllExpectedScanned => TotalExpectedParcels > 0 && TotalExpectedScanned == TotalExpectedParcels;
        public ICommand SaveScanningCommand { get; }
        public ICommand UndoPreviousScanCommand { get; }

        /// <summary>
        /// Decides whether unexpected scans and incomplete saves need a reason. When delivering,
        /// this needs entries in both Planned and Loaded. When loading, it needs entries in
        /// Planned. Any other action always requires one.
        /// </summary>
        private bool RequireOverride
        {
            get
            {
                return CurrentStop.GetStopAction() switch
                {
                    "delivering" => CurrentStop.PickupDelivery.ScanData.Planned.NullSafeAny() && CurrentStop.PickupDelivery.ScanData.Loaded.NullSafeAny(),
                    "loading" => CurrentStop.PickupDelivery.ScanData.Planned.NullSafeAny(),
                    _ => true,
                };
            }
        }

        private ObservableRangeCollection<string> _parcelsLeft = new ObservableRangeCollection<string>();
        /// <summary>
        /// Last accepted barcode, used to drop an immediate repeat read of the same code. Undo,
        /// delete, a declined override and an automatic save reset it so the code can be read
        /// again.
        /// </summary>
        private string _LastScanned = "";

        /// <summary>
        /// Static, so handlers attach to the class and are raised by whichever instance saves.
        /// </summary>
        public static event EventHandler ReleaseScanningSaved;
        /// <summary>
        /// Raised at the end of every RaisePropertiesChanged call, after the change notices.
        /// </summary>
        public EventHandler SummaryUpdated;

        public StopScanViewModel(DialogService dialogService, StopService stopService, IRouteApi routeApi, UserStore userStore, SettingsHelper settingsHelper) : base(userStore, settingsHelper, dialogService)
        {
            _dialogService = dialogService;
            _stopService = stopService;
            _routeApi = routeApi;
            SaveScanningCommand = new AsyncCommand(async () =>
            {
                _logger.Trace("Begin {command}", nameof(SaveScanningCommand));
                // With no current stop there is nothing to save, so the screen just closes.
                if (CurrentStop != null)
                {
                    // Saving is blocked until a reason is given whenever an override is required and
                    // not every expected parcel is scanned.
                    if (!RequireOverride || AllExpectedScanned || await OverrideScanningAsync())
                        await WaitAndPopAsync();
                }
                else
                    await PopModalAsync();
                _logger.Trace("End {command}", nameof(SaveScanningCommand));
            });

            UndoPreviousScanCommand =new Command(() =>
            {
                // Undo removes the newest entry of the list that the current action appends to.
                // Only an expected parcel goes back into ParcelsLeft, because unexpected ones were
                // never listed there.
                if (CurrentStop.GetStopAction() == "delivering" && CurrentStop.PickupDelivery.ScanData.Scanned.Any())
                {
                    var lastScanned = CurrentStop.PickupDelivery.ScanData.Scanned.ElementAtOrDefault(CurrentStop.PickupDelivery.ScanData.Scanned.Count - 1);
                    if (lastScanned != null)
                    {
                        CurrentStop.PickupDelivery.ScanData.Scanned.Remove(lastScanned);
                        if (CurrentStop.PickupDelivery.ScanData.Loaded.Contains(lastScanned))
                            ParcelsLeft.Add(lastScanned);
                    }
                }
                if (CurrentStop.GetStopAction() == "loading" && CurrentStop.PickupDelivery.ScanData.Loaded.Any())
                {
                    var lastScanned = CurrentStop.PickupDelivery.ScanData.Loaded.ElementAtOrDefault(CurrentStop.PickupDelivery.ScanData.Loaded.Count - 1);
                    if (lastScanned != null)
                    {
                        CurrentStop.PickupDelivery.ScanData.Loaded.Remove(lastScanned);
                        if (CurrentStop.PickupDelivery.ScanData.Planned.Contains(lastScanned))
                            ParcelsLeft.Add(lastScanned);
                    }
                }
                // Cleared so that the undone barcode can be scanned again without being dropped as
                // a repeat.
                _LastScanned = string.Empty;
                RaisePropertiesChanged();
            });
        }

        /// <summary>
        /// Leaves the services and commands unset, so members that use them need the other
        /// constructor.
        /// </summary>
        public StopScanViewModel()
        {

        }

        public void Init()
        {
            _logger.Trace("Begin Initiating {model}", nameof(StopScanViewModel));
            // Creates empty scan data when the stop has none, so the reads below and in the
            // properties find an object.
            CurrentStop.PickupDelivery.ScanData ??= new DeliveryScanData();
            ParcelsLeft.Clear();
            if (CurrentStop.GetStopAction() == "delivering" && CurrentStop.PickupDelivery.ScanData.Loaded != null)
            {
                // Builds the outstanding list from expected parcels not yet scanned, so reopening
                // a stop resumes where it left off. ParcelsLeft is cleared first, so a reused page
                // lists only the current stop's parcels.
                ParcelsLeft.AddRange(CurrentStop.PickupDelivery.ScanData.Loaded.Where(x => !x.Contains("#Pickup") && !CurrentStop.PickupDelivery.ScanData.Scanned.Contains(x)));
                _logger.Info("Added parcels to scan: " + string.Join(",", ParcelsLeft) + " to ParcelsLeft");
            }
            if (CurrentStop.GetStopAction() == "loading" && CurrentStop.PickupDelivery.ScanData.Planned != null)
            {
                // For loading, the outstanding parcels are the Planned entries not yet in Loaded.
                ParcelsLeft.AddRange(CurrentStop.PickupDelivery.ScanData.Planned.Where(x => !CurrentStop.PickupDelivery.ScanData.Loaded.Contains(x)));
                _logger.Info("Added parcels to scan: " + string.Join(",", ParcelsLeft) + " to ParcelsLeft");
            }
            RaisePropertiesChanged();
            _logger.Trace("End Initating {model}", nameof(StopScanViewModel));
        }

        public async Task OnScannedAsync(string barcode)
        {
            _logger.Trace($"Begin barcode scanned");
            // Drops the same barcode arriving twice in a row, such as a repeated scanner read. It
            // runs before any list check.
            if (_LastScanned == barcode) return;
            _LastScanned = barcode;
            if (CurrentStop.GetStopAction() == "delivering")
            {
                if (CurrentStop.PickupDelivery.ScanData.Scanned.Contains(barcode)) return;
                // The barcode is added before the override check so that the totals shown during
                // the prompt include it. It is removed again if the driver declines.
                CurrentStop.PickupDelivery.ScanData.Scanned.Add(barcode);

                if (RequireOverride && !CurrentStop.PickupDelivery.ScanData.Loaded.Contains(barcode))
                {

                    AudioUtil.Warn();
                    Vibration.Vibrate();
                    if (!await OverrideScanningAsync(barcode))
                    {
                        CurrentStop.PickupDelivery.ScanData.Scanned.Remove(barcode);
                        // Declined, so the same barcode may be scanned again.
                        _LastScanned = "";
                        return;
                    }
                }
            }
            if (CurrentStop.GetStopAction() == "loading")
            {

                // Already loaded barcodes are ignored without sound or refresh.
                if (CurrentStop.PickupDelivery.ScanData.Loaded.Contains(barcode)) return;
                CurrentStop.PickupDelivery.ScanData.Loaded.Add(barcode);
                if (RequireOverride && !CurrentStop.PickupDelivery.ScanData.Planned.Contains(barcode))
                {

                    AudioUtil.Warn();
                    Vibration.Vibrate();
                    // Called without the barcode, so OverrideScanningAsync picks its prompt from
                    // the totals rather than from the not-expected branch.
                    if (!await OverrideScanningAsync())
                    {
                        CurrentStop.PickupDelivery.ScanData.Loaded.Remove(barcode);
                        _LastScanned = "";
                        return;
                    }
                }
            }
            // Reached by expected scans, by accepted overrides, and by actions that are neither
            // delivering nor loading.
            AudioUtil.Success();
            if (ParcelsLeft.Contains(barcode))
            {
                ParcelsLeft.Remove(barcode);
            }


            RaisePropertiesChanged();

            // Auto-saves only when an override is in force. For example, with 4 expected and the
            // fourth expected barcode just scanned, AllExpectedScanned is true and the screen
            // saves and closes with no button press.
            if (RequireOverride)
            {
                if (AllExpectedScanned)
                {
                    await WaitAndPopAsync();
                    _LastScanned = "";
                }
            }
            _logger.Trace($"End barcode scanned");
        }

        /// <summary>
        /// The screen closes and ReleaseScanningSaved is raised once the save succeeds. When it
        /// throws, the error is logged and reported, the driver is told and the screen stays.
        /// </summary>
        private async Task WaitAndPopAsync()
        {
            _logger.Trace($"Begin save scandata");
            // The loading indicator is shown before the call. The failure path must hide it
            // itself, because it returns before the hide at the end.
            _dialogService.ShowLoading(AppTranslations.Delivery_Saving);
            try
            {
                _logger.Info("Saving scandata for delivery {id}", CurrentStop.Id);
                // The object sent carries only the override flag, the reason and the Loaded and
                // Scanned lists. The Loaded and Scanned properties hold the same list references
                // as the stop.
                await _routeApi.SaveScanningAsync(
                    stopId: CurrentStop.Id,
                    scanning: new DeliveryScanData
                    {
                        Override = CurrentStop.PickupDelivery.ScanData.Override,
                        OverrideReason = CurrentStop.PickupDelivery.ScanData.OverrideReason,
                        Loaded = CurrentStop.PickupDelivery.ScanData.Loaded,
                        Scanned = CurrentStop.PickupDelivery.ScanData.Scanned,
                    }
                );
            }
            catch (Exception e)
            {
                _logger.Warn(e, "Failed to save scandata for delivery {id}", CurrentStop.Id);
                Crashes.TrackError(e);
                _dialogService.HideLoading();
                _dialogService.ShowToast(AppTranslations.Delivery_UpdateError);
                return;
            }

            // Listeners are told before the modal is popped, and the loading indicator is hidden
            // only after the pop finishes.
            ReleaseScanningSaved?.Invoke(this, EventArgs.Empty);
            await PopModalAsync();
            _dialogService.HideLoading();
            _logger.Trace($"End save scandata");
        }

        /// <summary>
        /// Prompts for a reason and returns true only when one is accepted. The prompt depends on
        /// the first matching case: a given barcode missing from Loaded, fewer scanned than
        /// expected, more scanned than expected, or nothing expected and nothing scanned. If none
        /// matches, such as equal non-zero totals, no prompt is shown and the result is false.
        /// </summary>
        private async Task<bool> OverrideScanningAsync(string barcode = "")
        {
            _logger.Trace($"Begin override scanning");

            string response = "";
            // The barcode is tested against Loaded whatever the stop action is.
            if (!string.IsNullOrEmpty(barcode) && !CurrentStop.PickupDelivery.ScanData.Loaded.Contains(barcode))
            {
                response = await _dialogService.PromptAsync(AppTranslations.Delivery_PromptNotExpected, $"{AppTranslations.Delivery_PromptNotExpectedMsg}:");
            }
            else if (TotalExpectedScanned < TotalExpectedParcels)
            {
                response = await _dialogService.PromptAsync(AppTranslations.Delivery_PromtLessScanned, $"{TotalExpectedParcels} {AppTranslations.Delivery_PromptLessScannedMsgPart1} {TotalExpectedScanned} {AppTranslations.Delivery_PromtLessScannedMsgPart2}:");
            }
            else if (TotalExpectedScanned > TotalExpectedParcels)
            {
                response = await _dialogService.PromptAsync(AppTranslations.Delivery_PromptMoreLoaded, $"{TotalExpectedParcels} {AppTranslations.Delivery_PromtLessThanExpectedMsgPart1} {TotalExpectedScanned} {AppTranslations.Delivery_PromtLessThanExpectedMsgPart2}:");
            }
            else if (TotalExpectedScanned == 0 && TotalExpectedParcels == 0)
            {
                response = await _dialogService.PromptAsync(AppTranslations.Delivery_PromptNotScanned, $"{AppTranslations.Delivery_PromptNotScannedMsg}:");
            }
            // A reason needs at least 3 characters. For example, "ok" is refused and "bad" is
            // accepted. A null response also fails the test through the null-conditional.
            if (response?.Length > 2)
            {
                // Stored on the stop's scan data, where WaitAndPopAsync picks up both values when
                // it sends the save.
                CurrentStop.PickupDelivery.ScanData.Override = true;
                CurrentStop.PickupDelivery.ScanData.OverrideReason = response;
                _logger.Info("Scanning overridden successfully. Reason: {reason}", response);
                return true;
            }
            else
            {

                _logger.Trace($"End override scanning");
                return false;
            }
        }

        /// <summary>
        /// Raises a change notice for each derived property in turn, because their values shift
        /// whenever the scan lists change.
        /// </summary>
        public void RaisePropertiesChanged()
        {
            _logger.Trace("Updating properties for {model}", nameof(StopScanViewModel));
            OnPropertyChanged(nameof(TotalExpectedParcels));
            OnPropertyChanged(nameof(TotalExpectedScanned));
            OnPropertyChanged(nameof(ScanProgress));
            OnPropertyChanged(nameof(CurrentBarcode));
            OnPropertyChanged(nameof(CurrentBarcodeExpected));
            OnPropertyChanged(nameof(UnexpectedScannedParcels));
            OnPropertyChanged(nameof(ParcelsLeft));
            OnPropertyChanged(nameof(ScanMode));

            SummaryUpdated?.Invoke(this, EventArgs.Empty);
        }

        public async Task DeleteParcelAsync(string parcelNumber)
        {
            // An empty or null number returns before any confirmation is shown.
            if (string.IsNullOrEmpty(parcelNumber)) return;
            if (await _dialogService.ConfirmAsync(AppTranslations.common_Confirm, AppTranslations.LoadScanView_Delete + " " + parcelNumber + "?"))
            {
                // Removes the parcel from the list the current action scans into. ParcelsLeft is
                // left as it is, and the repeat guard is reset so the parcel can be scanned again.
                if (CurrentStop.GetStopAction() == "delivering")
                {
                    CurrentStop.PickupDelivery.ScanData.Scanned.Remove(parcelNumber);
                }
                if (CurrentStop.GetStopAction() == "loading")
                {
                    CurrentStop.PickupDelivery.ScanData.Loaded.Remove(parcelNumber);
                }
                _LastScanned = string.Empty;
                RaisePropertiesChanged();
            }
        }
    }
}
