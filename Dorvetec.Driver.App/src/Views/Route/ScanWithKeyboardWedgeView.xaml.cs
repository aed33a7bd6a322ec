/*
 * A Xamarin.Forms page that takes barcodes from two sources, "SCAN" messages from a scanning
 * receiver and text completed in an entry, and passes each to the view model's OnScannedAsync. The
 * message subscription and the SummaryUpdated handler are attached in OnAppearing and removed in
 * OnDisappearing, so message scans reach the view model only while the page is shown.
 */
using System;
using Dorvetec.Driver.App.Extensions;
using Dorvetec.Driver.App.Services.Scanning;
using Dorvetec.Driver.App.ViewModels.Delivery;
using NLog;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorvetec.Driver.App.Views.Route
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ScanWithKeyboardWedgeView : ContentPage
    {
        private readonly ILogger _logger;
        private LoadScanDeliveryViewModel _viewModel;
        /// <summary>
        /// Created on the first read of Instance and reused after that.
        /// </summary>
        private static ScanWithKeyboardWedgeView _instance;

        public LoadScanDeliveryViewModel ViewModel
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

        public static ScanWithKeyboardWedgeView Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new ScanWithKeyboardWedgeView();
                }

                return _instance;
            }
        }

        public ScanWithKeyboardWedgeView()
        {
            _logger = LogManager.GetLogger(GetType().Name);

            InitializeComponent();

            // The callback goes through the ViewModel setter, so bindings get the change
            // notification.
            this.SetViewModel<LoadScanDeliveryViewModel>(vm => ViewModel = vm);
        }

        protected override void OnAppearing()
        {
            _logger.Trace("{view} Appeared", nameof(ScanWithKeyboardWedgeView));

            base.OnAppearing();

            // The sender is ignored and only args.Barcode reaches the view model.
            MessagingCenter.Subscribe<IScanningReceiver, IOnScannedArgs>(
                this,
                "SCAN",
                async (sr, args) => await ViewModel.OnScannedAsync(args.Barcode)
            );

            ViewModel.SummaryUpdated += FocusBarcodeInput;
            ViewModel.Init();
            ViewModel.RaisePropertiesChanged();
        }

        protected override void OnDisappearing()
        {
            _logger.Trace("{view} Disappeared", nameof(ScanWithKeyboardWedgeView));

            base.OnDisappearing();

            MessagingCenter.Unsubscribe<IScanningReceiver, IOnScannedArgs>(this, "SCAN");

            // Attached again in OnAppearing, so the cached Instance refocuses each time it is shown.
            ViewModel.SummaryUpdated -= FocusBarcodeInput;
        }

        private async void OnCompleted(object sender, EventArgs e)
        {
            // Sender must be an Entry or the cast throws. The text is cleared and refocused only
            // after the scan is awaited, so the next input starts empty.
            await ViewModel.OnScannedAsync(((Entry)sender).Text);
            ((Entry)sender).Text = string.Empty;
            ((Entry)sender).Focus();
        }

        private async void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // A tapped row deletes its parcel. The item must be a ParcelScanEntry or the cast
            // throws.
            await ViewModel.DeleteParcelAsync((ParcelScanEntry)e.Item);
        }

        private void FocusBarcodeInput(object sender, EventArgs e)
        {
            // Puts focus back on the input after each summary update, so keyboard input keeps
            // landing there.
            BarCodeInput.Focus();
        }
    }
}
