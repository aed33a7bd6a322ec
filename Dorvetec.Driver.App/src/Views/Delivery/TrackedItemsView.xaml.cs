/*
 * Code-behind for a delivery page whose rows each have an incoming and an outgoing count entry.
 * The constructor obtains its view model through SetViewModel and then calls Init. Entry focus and
 * completion events read the entry text as an integer and pass it, keyed by the entry's ClassId,
 * to UpdateIncoming or UpdateOutgoing. Confirm saves and pops the page.
 */
using System;
using NLog;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Dorvetec.Driver.App.Extensions;
using Dorvetec.Driver.App.ViewModels.Delivery;

namespace Dorvetec.Driver.App.Views.Delivery
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TrackedItemsView : ContentPage
    {
        private readonly ILogger _logger;
        public TrackedItemsView()
        {
            InitializeComponent();
            _logger = LogManager.GetLogger(GetType().Name);

            // Init on the next line depends on this callback having already assigned ViewModel.
            this.SetViewModel<TrackedItemsViewModel>(vm => ViewModel = vm);
            ViewModel.Init();
        }
        private TrackedItemsViewModel _viewModel;
        public TrackedItemsViewModel ViewModel
        {
            get => _viewModel;
            set
            {
                // Reassigning the same instance raises no property change.
                if (Equals(_viewModel, value)) return;
                _viewModel = value;
                OnPropertyChanged();
            }
        }

        protected override void OnAppearing()
        {
            _logger.Trace("{view} Appeared", nameof(TrackedItemsView));
            base.OnAppearing();
        }

        protected override void OnDisappearing()
        {
            _logger.Trace("{view} Disappeared", nameof(TrackedItemsView));
            base.OnDisappearing();
        }

        private async void ConfirmAsync(object sender, EventArgs e)
        {
            await ViewModel.SaveAndPopAsync();
        }

        private void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            (sender as ListView).SelectedItem = null;
        }

        private void Entry_IncomingCompleted(object sender, EventArgs e)
        {
            // A blank or non-numeric entry is not sent to the view model.
            if (!TryGetTrackedItemValue(sender, out var value)) return;
            ViewModel.UpdateIncoming(((Entry) sender).ClassId, value);
        }

        private void Entry_OutgoingCompleted(object sender, EventArgs e)
        {
            if (!TryGetTrackedItemValue(sender, out var value)) return;
            ViewModel.UpdateOutgoing(((Entry) sender).ClassId, value);
        }

        private void Entry_OnIncomingFocused(object sender, EventArgs e)
        {
            Entry_OnFocused(sender, ViewModel.UpdateIncoming);
        }

        private void Entry_OnOutgoingFocused(object sender, EventArgs e)
        {
            Entry_OnFocused(sender, ViewModel.UpdateOutgoing);
        }

        private static void Entry_OnFocused(object sender, Action<string, int> update)
        {
            if (!int.TryParse(((Entry) sender).Text, out var value)) return;
            // A zero is cleared on focus so the user types over an empty box, yet 0 is still
            // passed to update. Unparsable text returns before any update.
            if (value == 0) ((Entry) sender).Text = string.Empty;
            update(((Entry) sender).ClassId, value);
        }

        private static bool TryGetTrackedItemValue(object sender, out int value)
        {
            // A blank entry is shown as "0" but returns false, so the view model keeps its
            // previous value.
            if (string.IsNullOrEmpty(((Entry) sender).Text))
            {
                ((Entry) sender).Text = "0";
                value = 0;
                return false;
            }
            return int.TryParse(((Entry) sender).Text, out value);
        }
    }
}
