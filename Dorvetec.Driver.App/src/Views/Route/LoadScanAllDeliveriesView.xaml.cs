/*
 * Runs a camera scanner for one-dimensional barcodes while the page is visible and passes each
 * newly read code to the view model. Scanning starts in OnAppearing and stops in OnDisappearing.
 * The preview is coloured by whether the view model expects the code. An expected code pauses
 * decoding while the view model handles it, then decoding resumes and the current code is cleared.
 */
using NLog;
using System.Threading;
using Dorvetec.Driver.App.Services.UI;
using Dorvetec.Driver.App.ViewModels.Route;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing;
using ZXing.Mobile;

namespace Dorvetec.Driver.App.Views.Route
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoadScanAllDeliveriesView : ContentPage
    {
        private LoadScanAllDeliveriesViewModel _viewModel;
        private readonly ILogger _logger;

        public LoadScanAllDeliveriesViewModel ViewModel
        {
            get => _viewModel;
            set
            {
                // Reassigning the same instance raises no property-changed notification.
                if (Equals(_viewModel, value))
                {
                    return;
                }

                _viewModel = value;
                OnPropertyChanged();
            }
        }

        public LoadScanAllDeliveriesView()
        {
            _logger = LogManager.GetLogger(GetType().Name);

            InitializeComponent();

            this.SetViewModel<LoadScanAllDeliveriesViewModel>((vm) => ViewModel = vm);

            // Only 1D formats are decoded, and TryHarder spends extra time per frame for more
            // reliable reads.
            ScannerView.Options = new MobileBarcodeScanningOptions
            {
                PossibleFormats = new System.Collections.Generic.List<BarcodeFormat>
                {
                    BarcodeFormat.All_1D
                },
                TryHarder = true,
                UseNativeScanning = true
            };

            ScannerView.OnScanResult += ScannerView_OnScanResult;
        }

        protected override void OnAppearing()
        {
            _logger.Trace("{view} Appeared", nameof(LoadScanAllDeliveriesView));

            base.OnAppearing();

            // Both flags are needed, one to run the camera and one to decode frames.
            ScannerView.IsScanning = true;
            ScannerView.IsAnalyzing = true;
        }

        protected override void OnDisappearing()
        {
            _logger.Trace("{view} Disappeared", nameof(LoadScanAllDeliveriesView));

            ScannerView.IsScanning = false;
            ScannerView.IsAnalyzing = false;

            base.OnDisappearing();
        }

        private async void ScannerView_OnScanResult(Result result)
        {
            // A code matching the preview label's text is ignored, so holding one barcode in view
            // does not beep or process it repeatedly.
            if (result.Text == CurrentBarcodePreview.Text)
            {
                return;
            }
            else
            {
                AudioUtil.Beep();
            }

            ViewModel.CurrentBarcode = result.Text;

            // The colour change is posted to the main thread because this handler may run off the
            // UI thread.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                CurrentBarcodePreview.TextColor = ViewModel.CurrentBarcodeExpected ? Color.GreenYellow : Color.Orange;
            });

            if (ViewModel.CurrentBarcodeExpected)
            {
                AnimationService.Blink(CurrentBarcodePreview, 500);

                // Blocks for the length of the blink before decoding pauses.
                Thread.Sleep(500);

                // Pausing decoding keeps new results from arriving while the view model processes
                // the scan.
                ScannerView.IsAnalyzing = false;

                await ViewModel.OnScannedAsync(CurrentBarcodePreview.Text);

                ScannerView.IsAnalyzing = true;

                // Clearing the current code lets a later scan be compared afresh.
                ViewModel.CurrentBarcode = string.Empty;

                ViewModel.RaisePropertiesChanged();
            }
        }

        private void ToggleTorch(object sender, System.EventArgs e)
        {
            ScannerView.IsTorchOn = !ScannerView.IsTorchOn;
        }
    }
}
