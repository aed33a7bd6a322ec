/*
 * Shows a stop's chat messages and keeps the list scrolled to the newest one. The constructor
 * clears the view model, binds it to the preloaded messages and the stop, scrolls once, then
 * subscribes to message updates. Appearing rebinds to the stop without preloaded messages, while
 * disappearing unsubscribes and unbinds until the page is shown again.
 */
using System;
using System.Linq;
using NLog;
using Dorvetec.Driver.App.Models;
using Dorvetec.Driver.App.ViewModels.Delivery;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorvetec.Driver.App.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StopMessagesView : ContentPage
    {
        private readonly ILogger _logger;
        private StopMessagesViewModel _viewModel;
        private readonly Stop _stop;

        public StopMessagesView(Stop stop, System.Collections.Generic.IEnumerable<StopMessage> preloadedMessages)
        {
            _logger = LogManager.GetLogger(GetType().Name);
            _stop = stop;
            InitializeComponent();
            this.SetViewModel<StopMessagesViewModel>(vm => ViewModel = vm);

            ViewModel.Clear();
            ViewModel.Bind(preloadedMessages, stop);
            // Scrolls to the preloaded messages at once, since the update event only covers later
            // changes.
            OnChatMessagesUpdated(this, null);

            ViewModel.ChatMessagesUpdated += OnChatMessagesUpdated;
        }

        protected override void OnAppearing()
        {
            _logger.Trace("{view} Appeared", nameof(StopMessagesView));

            base.OnAppearing();

            // What OnDisappearing stopped starts again when the page is shown again.
            ViewModel.ChatMessagesUpdated -= OnChatMessagesUpdated;
            // Removing first keeps a single subscription, because the constructor has already
            // subscribed before the first appearance; otherwise each update would scroll twice.
            ViewModel.ChatMessagesUpdated += OnChatMessagesUpdated;
            ViewModel.Bind(null, _stop);
        }

        public StopMessagesViewModel ViewModel
        {
            get => _viewModel;
            set
            {
                // Assigning the same instance again raises no property-changed notification.
                if (Equals(_viewModel, value))
                {
                    return;
                }

                _viewModel = value;
                OnPropertyChanged(nameof(ViewModel));
            }
        }

        private void OnChatMessagesUpdated(object sender, EventArgs args)
        {
            try
            {
                // The scroll touches the list view, so it is queued onto the UI thread.
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    // This is null when there are no messages yet.
                    var item = ViewModel.ChatMessages.LastOrDefault();

                    ChatListView.ScrollTo(item, ScrollToPosition.MakeVisible, true);
                });
            }
            catch (Exception)
            {
            }
        }

        protected override void OnDisappearing()
        {
            _logger.Trace("{view} Disappeared", nameof(StopMessagesView));

            base.OnDisappearing();

            ViewModel.ChatMessagesUpdated -= OnChatMessagesUpdated;
            ViewModel.UnBind();
        }
    }
}
