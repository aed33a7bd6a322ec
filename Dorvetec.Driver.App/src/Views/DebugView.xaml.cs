/*
 * Code-behind for a debug page whose controls feed a DebugViewModel. The view model's timer runs
 * only while the page is visible: it starts in OnAppearing and stops in OnDisappearing. While the
 * page is visible, a property-change handler scrolls the location log to its end whenever
 * LocationLog changes. Switches and a picker pass their new values straight to the view model.
 */
using System;
using System.ComponentModel;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using NLog;
using Dorvetec.Driver.App.ViewModels;

namespace Dorvetec.Driver.App.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DebugView : ContentPage
    {
        private readonly ILogger _logger;
        private DebugViewModel _viewModel;

        public DebugView()
        {
            _logger = LogManager.GetLogger(GetType().Name);
            InitializeComponent();
            // The lambda assigns through the ViewModel setter, so OnPropertyChanged runs for page
            // bindings.
            this.SetViewModel<DebugViewModel>(vm => ViewModel = vm);
        }

        protected override void OnAppearing()
        {
            _logger.Trace("{view} Appeared", nameof(DebugView));
            base.OnAppearing();
            ViewModel.StartTimer();
            // Paired with the removal in OnDisappearing, so the scroll handler is attached only
            // while the page is visible.
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
        }

        void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(ViewModel.LocationLog))
            {
                return;
            }

            // UI calls must run on the main thread, so the scroll is queued there whatever thread
            // raised the event.
            MainThread.BeginInvokeOnMainThread(async () =>
            {
                // Scrolling to y equal to the log view's height, animated, brings the newest
                // entries into view.
                await LocationLogViewScroll.ScrollToAsync(0, LocationLogView.Height, true);
            });
        }

        protected override void OnDisappearing()
        {
            _logger.Trace("{view} Disappeared", nameof(DebugView));
            base.OnDisappearing();
            ViewModel.StopTimer();
            ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        }

        private void FingerScannerOptionSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            ViewModel.ToggleFingerScanner(e.Value);
        }

        private void GuidedScanningSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            ViewModel.ToggleGuidedScanning(e.Value);
        }

        public DebugViewModel ViewModel
        {
            get => _viewModel;
            set
            {
                // Reassigning the same instance raises no notification.
                if (Equals(_viewModel, value)) return;
                _viewModel = value;
                OnPropertyChanged();
            }
        }

        void Picker_OnSelectedIndexChanged(object sender, EventArgs e)
        {
            var picker = (Picker) sender;
            // SelectedIndex -1 means nothing is selected, so no mode is sent.
            if (picker?.SelectedItem is null || picker.SelectedIndex == -1)
            {
                return;
            }

            var mode = picker.SelectedItem.ToString();
            ViewModel.SetScanMode(mode);
        }
    }
}
