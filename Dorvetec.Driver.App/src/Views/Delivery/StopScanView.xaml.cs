/*
 * Drives a barcode scanning page for a delivery stop. It sets the ZXing camera view to read
 * one-dimensional formats, starts scanning when the page appears and stops when it leaves. Each
 * new scan beeps, is passed to the view model, and colours the preview by whether the view model
 * expects that barcode. An expected barcode is submitted automatically after a short blink, while
 * any other waits for a manual tap. Analysis is paused while a submission runs.
 */
using System;
using System.Collections.Generic;
using Dorvetec.Driver.App.Services.UI;
using NLog;
using Dorvetec.Driver.App.ViewModels.Delivery;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ZXing;
using ZXing.Mobile;
using Dorvetec.Driver.App.Styling;

namespace Dorvetec.Driver.App.Views.Delivery
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StopScanView : ContentPage
    {
        private readonly ILogger            _logger;
        private          StopScanViewModel  _viewModel;
        private          bool               _isScanning = false;

        public StopScanViewModel ViewModel
        {
            get => _viewModel;
            set
            {
                // Assigning the same view model again raises no change notification.
                if (Equals(_viewModel, value)) return;

                _viewModel = value;
                OnPropertyChanged(nameof(ViewModel));
            }
        }

        public StopScanView()
        {
            _logger = LogManager.GetLogger(GetType().Name);
            InitializeComponent();
            // ViewModel must be set here, because OnAppearing calls Init on it.
            this.SetViewModel<StopScanViewModel>(vm => ViewModel = vm);

            ScannerView.Options = new ZXing.Mobile.MobileBarcodeScanningOptions
            {
                PossibleFormats = new List<BarcodeFormat>
                    {BarcodeFormat.All_1D},
                TryHarder = true,
                UseNativeScanning = true
            };
            ScannerView.OnScanResult += ScannerView_OnScanResult;
        }

        protected override void OnAppearing()
        {
            _logger.Trace("{view} Appeared", nameof(StopScanView));
            base.OnAppearing();
            ViewModel.Init();
            ScannerView.IsScanning = true;
        }
        
        protected override void OnDisappearing()
        {
            _logger.Trace("{view} Disappeared", nameof(StopScanView));
            base.OnDisappearing();
            ScannerView.IsScanning = false;
        }

        private void ScannerView_OnScanResult(Result result)
        {
            // Reads that match the barcode already shown are ignored, since the camera reports the
            // same code repeatedly.
            if (result.Text == CurrentBarcodePreview.Text)
                return;

            AudioUtil.Beep();
            ViewModel.CurrentBarcode = result.Text;
            // The colour change is marshalled to the main thread because this callback is not
            // guaranteed to run on it.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                CurrentBarcodePreview.TextColor = ViewModel.CurrentBarcodeExpected ?
                    Color.GreenYellow : Color.Orange;
            });

            if (ViewModel.CurrentBarcodeExpected)
            {
                AnimationService.Blink(CurrentBarcodePreview, 500);
                // Blocks this callback for half a second so the blink can be seen before the
                // barcode is submitted.
                System.Threading.Thread.Sleep(500);
                BarcodePreview_OnClicked(AddBarcodeButton, EventArgs.Empty);
            }
        }

        private async void BarcodePreview_OnClicked(object sender, EventArgs e)
        {
            // Analysis stays off until OnScannedAsync completes, so no further scan results arrive
            // during the save.
            ScannerView.IsAnalyzing = false;
            await ViewModel.OnScannedAsync(CurrentBarcodePreview.Text);
            ScannerView.IsAnalyzing = true;
            ViewModel.CurrentBarcode = string.Empty;
            ViewModel.RaisePropertiesChanged();
            UnplannedParcels.Focus();
        }
        
        private void ToggleTorch(object sender, EventArgs e)
        {
            ScannerView.IsTorchOn = !ScannerView.IsTorchOn;
        }
        
        private async void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Each tapped item is cast to string, so the list's items must be strings or this cast
            // throws.
            await ViewModel.DeleteParcelAsync((string)e.Item);
        }
    }
}
