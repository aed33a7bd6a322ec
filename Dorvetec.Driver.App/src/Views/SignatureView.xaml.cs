/*
 * Code-behind for a signature capture page. The constructor builds a logger, loads the XAML, hands
 * the page's navigation to the view model and binds to it. Save fills the view model with the
 * pad's PNG stream and point count, then awaits its save. Cancel clears the stream and closes the
 * modal.
 */
using System;
using System.Linq;
using NLog;
using SignaturePad.Forms;
using Dorvetec.Driver.App.ViewModels.Delivery;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorvetec.Driver.App.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SignatureView
    {
        public readonly SignatureViewModel ViewModel;

        private readonly ILogger _logger;

        public SignatureView(SignatureViewModel viewModel)
        {
            _logger = LogManager.GetLogger(GetType().Name);
            
            InitializeComponent();
            
            ViewModel = viewModel;
            // The view model gets this page's Navigation before binding, so its own commands can
            // pop the modal.
            ViewModel.Navigation = Navigation;

            BindingContext = ViewModel;
        }

        protected override void OnAppearing()
        {
            _logger.Trace("{view} Appeared", nameof(SignatureView));
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            _logger.Trace("{view} Disappeared", nameof(SignatureView));
            base.OnDisappearing();
        }
        
        private async void SaveClickAsync(object sender, EventArgs e)
        {
            // A tap while saving is disabled does nothing.
            if (ViewModel.IsSaveEnabled)
            {
                ViewModel.SignatureStream = await signatureView.GetImageStreamAsync(SignatureImageFormat.Png, true, true);
                // Both values are in place before SaveAsync is awaited.
                ViewModel.SignaturePointCount = signatureView.Points.Count();

                await ViewModel.SaveAsync();
            }
        }

        private async void CancelClickAsync(object sender, EventArgs e)
        {
            ViewModel.SignatureStream = null;
            
            await ViewModel.PopModalAsync();
        }
    }
}
