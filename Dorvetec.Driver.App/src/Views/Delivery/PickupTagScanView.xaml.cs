/*
 * Scans Code 128 barcodes with a ZXing scanner view and passes each new value to the view model as
 * its CurrentBarcode. A barcode is only submitted through OnScanned when the user taps the
 * preview. Scanning runs only while the page is on screen. Analysis is paused during submission.
 */
using System;
using NLog;
using ZXing.Mobile;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Collections.Generic;
using Dorvetec.Driver.App.Services.UI;
using Dorvetec.Driver.App.ViewModels.Delivery;
using ZXing.Net.Mobile.Forms;
using Xamarin.Essentials;

namespace Dorvetec.Driver.App.Views.Delivery
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PickupTagScanView : ContentPage
    {
        readonly ILogger _logger;

        private ScanPickupTagViewModel _viewModel;
        public ScanPickupTagViewModel ViewModel
        {
            get => _viewModel;
            set
            {
                // Returns early when the value is equal, so bindings are notified only when the
                // view model actually changes.
                if (Equals(_viewModel, value))
                    return;

                _viewModel = value;
                OnPropertyChanged();
            }
        }

        public PickupTagScanView()
        {
            _logger = LogManager.GetLogger(GetType().Name);

            InitializeComponent();

            this.SetViewModel<ScanPickupTagViewModel>(vm => ViewModel = vm);

            ScannerView.Options = new MobileBarcodeScanningOptions
            {
                PossibleFormats = new List<ZXing.BarcodeFormat> { ZXing.BarcodeFormat.CODE_128 },
                TryHarder = true,
                UseNativeScanning = true
            };
            // Subscribed once here and never removed, so the handler lives as long as the page.
            ScannerView.OnScanResult += ScannerView_OnScanResult;
        }

        protected override void OnAppearing()
        {
            _logger.Trace("{view} Appeared", nameof(PickupTagScanView));

            base.OnAppearing();
            ScannerView.IsScanning = true;
            ViewModel.RaisePropertiesChanged();
        }

        protected override void OnDisappearing()
        {
            _logger.Trace("{view} Disappeared", nameof(PickupTagScanView));

            base.OnDisappearing();
            ScannerView.IsScanning = false;
        }

        private void ScannerView_OnScanResult(ZXing.Result result)
        {
            // Prevent multiple scans of the same barcode
            if (result.Text == CurrentBarcodePreview.Text)
                return;

            // The beep sounds only for a barcode that differs from the preview.
            AudioUtil.Beep();
            ViewModel.CurrentBarcode = result.Text;
        }

        private void BarcodePreview_OnClicked(object sender, EventArgs e)
        {
            // Pausing analysis keeps a fresh scan from overwriting CurrentBarcode while OnScanned
            // handles the tapped value.
            ScannerView.IsAnalyzing = false;
            ViewModel.OnScanned(CurrentBarcodePreview.Text);
            ScannerView.IsAnalyzing = true;
            // Cleared after submission so the next scan starts from an empty value.
            ViewModel.CurrentBarcode = string.Empty;
            ViewModel.RaisePropertiesChanged();
        }

        private void ToggleTorch(object sender, EventArgs e) => ScannerView.IsTorchOn = !ScannerView.IsTorchOn;
    }
}
