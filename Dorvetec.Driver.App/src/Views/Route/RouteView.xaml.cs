/*
 * Binds a LoadRouteViewModel to a route page and ties the view model's polling and load event to
 * the page's visibility, with one shared page instance. Appearing subscribes to RouteLoaded,
 * starts polling, fetches the route and refreshes all bindings. Disappearing unsubscribes and
 * clears CheckForRoute. Each load scrolls the list to the first stop in progress.
 */
using System;
using System.Linq;
using NLog;
using Dorvetec.Driver.App.ViewModels.Route;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Xamarin.Forms.Xaml;

namespace Dorvetec.Driver.App.Views.Route
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RouteView : ContentPage
    {
        private readonly ILogger _logger;
        private LoadRouteViewModel _viewModel;
        public LoadRouteViewModel ViewModel
        {
            get => _viewModel;
            set
            {
                // Assigning the same instance returns early, so no change notification fires.
                if (Equals(_viewModel, value))
                {
                    return;
                }
                _viewModel = value;
                OnPropertyChanged(nameof(ViewModel));
            }
        }

        private static RouteView _instance;
        public RouteView()
        {
            _logger = LogManager.GetLogger(GetType().Name);
            InitializeComponent();

            // The callback passes the view model through the property setter, so bindings are
            // notified of it.
            this.SetViewModel<LoadRouteViewModel>(vm => ViewModel = vm);
        }

        public static RouteView Instance
        {
            get
            {
                // The page is built on first read, and assigning null makes the next read build a
                // fresh page.
                if (_instance == null)
                {
                    _instance = new RouteView();
                }
                return _instance;
            }
            set => _instance = value;
        }

        /// <summary>
        /// async void is required by the override signature, so an exception thrown by
        /// GetRouteAsync is not observed by the caller. Polling starts before the fetch, which may
        /// open another page; that page's Disappearing then stops it.
        /// </summary>
        protected override async void OnAppearing()
        {
            _logger.Trace("{view} Appeared", nameof(RouteView));
            base.OnAppearing();
            ViewModel.RouteLoaded += OnRouteLoaded;
            ViewModel.StartPollingForRouteChanges();
            await ViewModel.GetRouteAsync();
            // Runs after the fetch completes, so bindings reread every property with the loaded
            // route.
            ViewModel.RaiseAllPropertiesChanged();
        }

        protected override void OnDisappearing()
        {
            _logger.Trace("{view} Disappeared", nameof(RouteView));
            base.OnDisappearing();
            // Removes the handler added in OnAppearing, so repeated visits do not stack handlers.
            ViewModel.RouteLoaded -= OnRouteLoaded;
            ViewModel.CheckForRoute = false;
        }

        private void OnRouteLoaded(object sender, EventArgs e)
        {
            // ScrollTo works on the list control, so the scroll is queued onto the main thread.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                // Picks the first stop in list order whose Status is exactly "inprogress". If none
                // matches, the list stays where it is.
                var deliveryToScroll = ViewModel.Stops.FirstOrDefault(x => x.Status == "inprogress");
                if (deliveryToScroll != null)
                {
                    DeliveriesList.ScrollTo(deliveryToScroll, ScrollToPosition.Start, true);
                }
            });
        }
    }
}
