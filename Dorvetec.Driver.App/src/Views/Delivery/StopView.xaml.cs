/*
 * Code-behind for a delivery stop page that turns view model events into scrolling and overlay
 * animations. The constructor obtains the view model through SetViewModel, which assigns it to
 * ViewModel. On each appearance five handlers are subscribed. The first appearance loads the
 * delivery, and later appearances refresh properties and messages. Disappearing removes the same
 * five handlers. Tap and press handlers pass text to copy or a directions request to the view
 * model.
 */
using System;
using Dorvetec.Driver.App.Models;
using Dorvetec.Driver.App.ViewModels.Delivery;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorvetec.Driver.App.Views.Delivery
// ReSharper disable All
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StopView
    {
        private readonly NLog.ILogger _logger;
        private StopViewModel _viewModel;
        /// <summary>
        /// Set only after the first LoadedDeliveryAsync completes, so later appearances take the
        /// refresh path instead of loading again.
        /// </summary>
        private bool LoadedFirstTime;

        public StopView()
        {
            _logger = NLog.LogManager.GetLogger(GetType().Name);

            InitializeComponent();

            // Assigning through the ViewModel property raises OnPropertyChanged, so bindings on
            // the page pick up the new instance.
            this.SetViewModel<StopViewModel>(vm => ViewModel = vm);
        }

        public StopViewModel ViewModel
        {
            get => _viewModel;
            set
            {
                // Assigning the same instance again returns early and raises no notification.
                if (Equals(_viewModel, value))
                {
                    return;
                }

                _viewModel = value;
                OnPropertyChanged();
            }
        }

        protected override async void OnAppearing()
        {
            _logger.Trace("{view} Appeared", nameof(StopView));

            base.OnAppearing();

            // ViewModel must already be set here, or these lines throw. Each subscription is
            // undone in OnDisappearing, so the handlers are attached once per visible period.
            ViewModel.MessagesUpdated += OnMessagesUpdated;
            ViewModel.CompletionSucceeded += OnCompletionSucceeded;
            ViewModel.CompletionFailed += OnCompletionFailed;
            ViewModel.PhotoViewModel.PhotoUrlsUpdated += OnPhotoUrlsUpdated;
            ViewModel.PropertyChanged += OnViewModelPropertyChanged;

            if (!LoadedFirstTime)
            {
                await ViewModel.LoadedDeliveryAsync();

                LoadedFirstTime = true;
            }
            else
            {
                ViewModel.RefreshProperties();
                await ViewModel.RefreshMessagesAsync();
            }
        }

        protected override void OnDisappearing()
        {
            _logger.Trace("{view} Disappeared", nameof(StopView));

            base.OnDisappearing();

            // Mirrors the subscriptions in OnAppearing. A handler added there but not removed here
            // would run one extra time for each later appearance.
            ViewModel.MessagesUpdated -= OnMessagesUpdated;
            ViewModel.CompletionSucceeded -= OnCompletionSucceeded;
            ViewModel.CompletionFailed -= OnCompletionFailed;
            ViewModel.PhotoViewModel.PhotoUrlsUpdated -= OnPhotoUrlsUpdated;
            ViewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        private void OnMessagesUpdated(object sender, EventArgs e)
        {
            // Scrolling is posted to the main thread because the event can be raised from any
            // thread. The page scrolls back to its top.
            MainThread.BeginInvokeOnMainThread(async () => { await DeliveryScrollView.ScrollToAsync(0, 0, animated: true); });
        }

        private void OnCompletionSucceeded(object sender, EventArgs eventArgs)
        {
            ShowOverlay(successOverlay);
        }

        private void OnCompletionFailed(object sender, EventArgs eventArgs)
        {
            ShowOverlay(failedOverlay);
        }

        private void OnPhotoUrlsUpdated(object sender, EventArgs eventArgs)
        {
            MainThread.BeginInvokeOnMainThread(async () => { await DeliveryScrollView.ScrollToAsync(PhotoBox, ScrollToPosition.MakeVisible, animated: true); });
        }

        private void OnViewModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // In guided driving the next stop is loaded into this same page, so the saved stop's
            // overlay is hidden again.
            if (e.PropertyName == nameof(StopViewModel.Stop))
            {
                // Both overlays go back to hidden with zero opacity, so the next ShowOverlay fades
                // in from 0 again.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    successOverlay.IsVisible = failedOverlay.IsVisible = false;
                    successOverlay.Opacity = failedOverlay.Opacity = 0;
                });
            }
        }

        /// <summary>
        /// The overlay is made visible before FadeTo raises its opacity to 1 over 250 ms. Without
        /// the reset to 0 in OnViewModelPropertyChanged, a second fade would show no change.
        /// </summary>
        private void ShowOverlay(ContentView overlay)
        {
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                overlay.IsVisible = true;
                await overlay.FadeTo(1, 250);
            });
        }

        private async void PressBehavior_OnLongPressed(object sender, EventArgs e)
        {
            // Copies the text of the pressed button itself. The sender must be a Button, or the
            // cast throws.
            await ViewModel.CopyToClipBoard(((Button) sender).Text);
        }

        private async void PressBehavior_OnShortPressed(object sender, EventArgs e)
        {
            await ViewModel.OpenDirectionsAsync();
        }

        private async void ConsumerInfo_Tapped(object sender, EventArgs e)
        {
            await ViewModel.CopyToClipBoard(ViewModel.ConsumerInformationText);
        }

        private async void HaulierComment_Tapped(object sender, EventArgs e)
        {
            // Stop and its PickupDelivery must both be non-null when this is tapped.
            await ViewModel.CopyToClipBoard(ViewModel.Stop.PickupDelivery.HaulierComment);
        }

        private async void ExtraInfo_Tapped(object sender, EventArgs e)
        {
            await ViewModel.CopyToClipBoard(ViewModel.Stop.PickupDelivery.ExtraInfo);
        }
    }
}
