/*
 * Feeds barcodes to the pickup-tag scan view model from two sources: "SCAN" messages sent by a
 * scanning receiver, and text typed into an entry by a keyboard-wedge scanner. Both paths end in
 * ViewModel.OnScanned. The message subscription and the SummaryUpdated handler are added when the
 * page appears and removed when it disappears.
 */
using System;
using Dorvetec.Driver.App.ViewModels.Delivery;
using Dorvetec.Driver.App.Services.Scanning;
using NLog;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorvetec.Driver.App.Views.Delivery
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PickupTagScanWithKeyboardWedgeView : ContentPage
	{
		private readonly ILogger _logger;

		private ScanPickupTagViewModel _viewModel;

		public ScanPickupTagViewModel ViewModel
		{
			get { return _viewModel; }
			set
			{
				// Assigning the same instance again raises no property-changed notification.
				if (object.Equals(_viewModel, value))
				{
					return;
				}

				_viewModel = value;

				OnPropertyChanged(nameof(ViewModel));
			}
		}

		public PickupTagScanWithKeyboardWedgeView ()
		{
            _logger = LogManager.GetLogger(this.GetType().Name);
            InitializeComponent ();
            // The callback stores the view model that OnAppearing and the handlers later use
            // without a null check.
            this.SetViewModel<ScanPickupTagViewModel>(vm => ViewModel = vm);
        }

        protected override void OnAppearing()
        {
            _logger.Trace("{view} Appeared", nameof(PickupTagScanWithKeyboardWedgeView));
            base.OnAppearing();
            // Keyed on this page and "SCAN", matching the Unsubscribe in OnDisappearing.
            MessagingCenter.Subscribe<IScanningReceiver, IOnScannedArgs>(this, "SCAN", (sr, args) =>
            {
                ViewModel.OnScanned(args.Barcode);
            });
            // SummaryUpdated puts focus back on the hidden input so the next wedge scan lands
            // there. It is subscribed on each appearance and removed in OnDisappearing.
            ViewModel.SummaryUpdated += FocusBarcodeInput;
            ViewModel.RaisePropertiesChanged();
        }

        protected override void OnDisappearing()
        {
            _logger.Trace("{view} Disappeared", nameof(PickupTagScanWithKeyboardWedgeView));
            base.OnDisappearing();
            MessagingCenter.Unsubscribe<IScanningReceiver, IOnScannedArgs>(this, "SCAN");
            ViewModel.SummaryUpdated -= FocusBarcodeInput;
        }

        private void OnCompleted(object sender, EventArgs e)
        {
            // Completed fires on return; clearing stops the next scan appending, and refocusing
            // keeps wedge input here.
            ViewModel.OnScanned((sender as Entry).Text);
            (sender as Entry).Text = string.Empty;
            (sender as Entry).Focus();
        }

        private void FocusBarcodeInput(object sender, EventArgs e)
        {
            BarCodeInput.Focus();
        }
    }
}
