/*
 * Parcel scanning page for a delivery stop that accepts barcodes from two routes: "SCAN" messages
 * from an IScanningReceiver and text completed in the BarCodeInput entry. Both routes go to the
 * view model's OnScannedAsync. The scan subscription and the SummaryUpdated handler are added in
 * OnAppearing and removed in OnDisappearing, so only a visible page reacts. Tapping a list item
 * deletes that parcel.
 */
using System;
using NLog;
using Dorvetec.Driver.App.Services.Scanning;
using Dorvetec.Driver.App.ViewModels.Delivery;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.KeyboardHelper;

namespace Dorvetec.Driver.App.Views.Delivery
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StopScanWithKeyboardWedgeView : ContentPage
    {
        private readonly ILogger _logger;
        private StopScanViewModel _viewModel;
        private static StopScanWithKeyboardWedgeView _instance;

        public StopScanViewModel ViewModel
        {
            get => _viewModel;
            set
            {
                // Reassigning the same view model raises no PropertyChanged, so bindings are not
                // refreshed needlessly.
                if (Equals(_viewModel, value))
                {
                    return;
                }
                _viewModel = value;
                OnPropertyChanged(nameof(ViewModel));
            }
        }

        /// <summary>
        /// One shared page is reused, so the constructor runs once; ViewModel.Init runs on every
        /// appearance for the stop that is current then.
        /// </summary>
        public static StopScanWithKeyboardWedgeView Instance =>
            _instance ?? (_instance = new StopScanWithKeyboardWedgeView());

        public StopScanWithKeyboardWedgeView()
        {
            _logger = LogManager.GetLogger(GetType().Name);
            InitializeComponent();
            // The callback assigns through the ViewModel property, so PropertyChanged fires for
            // the bound page.
            this.SetViewModel<ViewModels.Delivery.StopScanViewModel>(vm => ViewModel = vm);
        }

        protected override void OnAppearing()
        {
            _logger.Trace("{view} Appeared", nameof(StopScanWithKeyboardWedgeView));
            base.OnAppearing();

            // Paired with the Unsubscribe on the same sender type and message name when the page
            // disappears.
            MessagingCenter.Subscribe<IScanningReceiver, IOnScannedArgs>(this, "SCAN", async (sr, args) =>
            {
                await ViewModel.OnScannedAsync(args.Barcode);
            });

            // Removed again in OnDisappearing, so the shared page refocuses each time it is shown.
            ViewModel.SummaryUpdated += FocusBarcodeInput;
            // Init runs before RaisePropertiesChanged so bindings read the state for the current
            // stop.
            ViewModel.Init();
            ViewModel.RaisePropertiesChanged();
        }

        protected override void OnDisappearing()
        {
            _logger.Trace("{view} Disappeared", nameof(StopScanWithKeyboardWedgeView));
            base.OnDisappearing();
            MessagingCenter.Unsubscribe<IScanningReceiver, IOnScannedArgs>(this, "SCAN");
            ViewModel.SummaryUpdated -= FocusBarcodeInput;
        }

        private async void OnCompleted(object sender, EventArgs e)
        {
            // Processing is awaited before the entry is cleared and refocused, ready for the next
            // wedge scan.
            await ViewModel.OnScannedAsync(((Entry)sender).Text);
            ((Entry)sender).Text = string.Empty;
            ((Entry)sender).Focus();
        }

        private void FocusBarcodeInput(object sender, EventArgs e)
        {
            BarCodeInput.Focus();
        }

        /// <summary>
        /// List items must be strings; any other item type throws on the cast.
        /// </summary>
        private async void ListView_ItemTapped(object sender, ItemTappedEventArgs e) =>
            await ViewModel.DeleteParcelAsync((string)e.Item);
    }
}
