/*
 * Load-scans deliveries by passing barcodes to the view model from two sources: "SCAN" messages
 * from a scanning receiver while the page is shown, and text from an Entry given to OnCompleted.
 * The message subscription is added in OnAppearing and removed in OnDisappearing. After an Entry
 * submit, and whenever the view model raises SummaryUpdated, the barcode input is focused again.
 */
using NLog;
using System;
using Dorvetec.Driver.App.Services.Scanning;
using Dorvetec.Driver.App.ViewModels.Route;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorvetec.Driver.App.Views.Route
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoadScanAllDeliveriesWithKeyboardWedgeView : ContentPage
    {
        private readonly ILogger _logger;

        public LoadScanAllDeliveriesWithKeyboardWedgeView()
        {
            _logger = LogManager.GetLogger(GetType().Name);

            InitializeComponent();

            this.SetViewModel<LoadScanAllDeliveriesViewModel>(vm => ViewModel = vm);
            // This runs after SetViewModel, so ViewModel must already be assigned or this line
            // throws a NullReferenceException.
            ViewModel.SummaryUpdated += FocusBarcodeInput;
        }

        private LoadScanAllDeliveriesViewModel vm;

        public LoadScanAllDeliveriesViewModel ViewModel
        {
            get { return vm; }
            set
            {
                // Assigning the same view model again returns early, so no PropertyChanged is
                // raised.
                if (Equals(vm, value))
                {
                    return;
                }

                vm = value;
                OnPropertyChanged();
            }
        }

        protected override void OnAppearing()
        {
            _logger.Trace("{view} Appeared", nameof(LoadScanAllDeliveriesWithKeyboardWedgeView));

            base.OnAppearing();

            // The subscription is keyed to this page and "SCAN", so OnDisappearing removes exactly
            // this one, and scans sent while the page is hidden don't reach it.
            MessagingCenter.Subscribe<IScanningReceiver, IOnScannedArgs>(
                this,
                "SCAN",
                async (sr, args) =>
                {
                    await ViewModel.OnScannedAsync(args.Barcode);
                });

            // Need to force re-bind when returning from another view to enable barcode scanning
            ViewModel.RaisePropertiesChanged();
        }

        protected override void OnDisappearing()
        {
            _logger.Trace("{view} Disappeared", nameof(LoadScanAllDeliveriesWithKeyboardWedgeView));

            base.OnDisappearing();
            MessagingCenter.Unsubscribe<IScanningReceiver, IOnScannedArgs>(this, "SCAN");
        }

        private async void OnCompleted(object sender, EventArgs e)
        {
            Entry senderAsEntry = (Entry)sender;
            await ViewModel.OnScannedAsync(senderAsEntry.Text);
            // The text is cleared only after the await, so the box is empty and focused for the
            // next wedge scan once this one is handled.
            senderAsEntry.Text = String.Empty;
            senderAsEntry.Focus();
        }

        private void FocusBarcodeInput(object sender, EventArgs e)
        {
            this.BarCodeInput.Focus();
        }
    }
}
