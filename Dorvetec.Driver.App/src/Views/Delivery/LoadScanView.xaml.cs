/*
 * Reads 1D barcodes from the camera and passes each new code to a delivery view model. The
 * constructor attaches the view model, sets the scanner options and subscribes to scan results.
 * Appearing initialises the view model and starts the camera and analysis; disappearing stops
 * both. Each accepted scan beeps, stores the code on the view model and colours the preview label;
 * an expected code is then blinked and submitted as if the add button were pressed. Submission
 * pauses analysis while the view model processes the code, then clears the current barcode.
 */
using System;
using System.Collections.Generic;
using Dorvetec.Driver.App.Extensions;
using Dorvetec.Driver.App.ViewModels.Delivery;
using Dorvetec.Driver.App.Services.UI;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing.Mobile;
using NLog;
using ZXing;
using ZXing.Net.Mobile.Forms;
namespace Dorvetec.Driver.App.Views.Delivery
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoadScanView : ContentPage
    {
        #region Members

        private readonly ILogger _logger;
        private LoadScanDeliveryViewModel _viewModel;
        public LoadScanDeliveryViewModel ViewModel
        {
            get => _viewModel;
            set
            {
                if (Equals(_viewModel, value))
                    return;

                _viewModel = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Gates scan results. It starts true unless the view model uses a manual scan button; in
        /// that case the button's press and release handlers toggle it.
        /// </summary>
        private bool IsScanning;
        private static LoadScanView _instance;

        #endregion
        #region Singleton

        /// <summary>
        /// Creates the page on first access and returns that same page on every later access.
        /// </summary>
        public static LoadScanView Instance
        {
            get
            {
                if (_instance == default)
                    _instance = new LoadScanView();
                return _instance;
            }
        }

        #endregion

        public LoadScanView()
        {
            _logger = LogManager.GetLogger(GetType().Name);
            InitializeComponent();
            this.SetViewModel<LoadScanDeliveryViewModel>(vm => ViewModel = vm);
            // Must come after SetViewModel because it reads ViewModel; without the manual button,
            // codes are accepted immediately.
            IsScanning = !ViewModel.UseManualScanButton;
            ScannerView.Options = new MobileBarcodeScanningOptions()
            {
                PossibleFormats = new List<BarcodeFormat>()
                {
                    BarcodeFormat.All_1D,
                },
                TryHarder = true,
                UseNativeScanning = true,
            };
            ScannerView.OnScanResult += ScannerView_OnScanResult;
        }

        #region Events registration

        protected override void OnAppearing()
        {
            _logger.Trace("{view} Appeared", nameof(LoadScanView));
            base.OnAppearing();
            // Init runs on every appearance, not only when the page is constructed.
            ViewModel.Init();
            ScannerView.IsScanning = true;
            ScannerView.IsAnalyzing = true;
        }

        protected override void OnDisappearing()
        {
            _logger.Trace("{view} Disappeared", nameof(LoadScanView));
            ScannerView.IsScanning = false;
            ScannerView.IsAnalyzing = false;
            base.OnDisappearing();
        }

        private void ScannerView_OnScanResult(Result result)
        {
            // Codes are taken only while scanning is on (with the manual scan button, while it is
            // held). The scanner reports the same code repeatedly while it stays in view;
            // comparing with the label already showing it makes each code beep and count once
            // until it is cleared.
            if (!IsScanning || CurrentBarcodePreview.Text == result.Text)
                return;

            AudioUtil.Beep();
            ViewModel.CurrentBarcode = result.Text;
            // The colour change is marshalled to the main thread, where UI properties are changed.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                CurrentBarcodePreview.TextColor = ViewModel.CurrentBarcodeExpected
                    ? Color.GreenYellow
                    : Color.Orange;
            });

            if (ViewModel.CurrentBarcodeExpected)
            {
                AnimationService.Blink(CurrentBarcodePreview, 500);
                // Waits as long as the blink lasts so the highlight can be seen before the code is
                // submitted.
                System.Threading.Thread.Sleep(500);
                BarcodePreview_OnClicked(AddBarcodeButton, EventArgs.Empty);
            }
        }

        private async void BarcodePreview_OnClicked(object sender, EventArgs e)
        {
            // Analysis is off while the view model handles the code, so no new scan result is
            // taken in mid-submission.
            ScannerView.IsAnalyzing = false;
            await ViewModel.OnScannedAsync(CurrentBarcodePreview.Text);
            ScannerView.IsAnalyzing = true;
            // Clearing the barcode and raising the property changes afterwards prepares the view
            // model for the next code.
            ViewModel.CurrentBarcode = string.Empty;
            ViewModel.RaisePropertiesChanged();
        }

        private void ToggleTorch(object sender, EventArgs e)
        {
            ScannerView.IsTorchOn = !ScannerView.IsTorchOn;
        }

        private async void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Tapping a list entry removes that parcel; the cast expects every item in the list to
            // be a ParcelScanEntry.
            await ViewModel.DeleteParcelAsync((ParcelScanEntry)e.Item);
        }

        private void ScanButtonPressed(object sender, EventArgs e)
        {
            // With the manual scan button, codes are accepted only between this press and the
            // matching release.
            IsScanning = true;
        }
        private void ScanButtonReleased(object sender, EventArgs e)
        {
            IsScanning = false;
        }

        #endregion
    }
}
