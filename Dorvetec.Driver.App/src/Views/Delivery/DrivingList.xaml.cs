/*
 * Code-behind for a Xamarin.Forms page that lists delivery stops in groups that can be expanded or
 * collapsed. Lifecycle overrides start and stop route polling and refresh the route, and taps on
 * stops and group headers are passed to the view model.
 */
using NLog;
using System;
using System.Linq;
using Dorvetec.Driver.App.Models;
using Dorvetec.Driver.App.ViewModels.Delivery;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorvetec.Driver.App.Views.Delivery
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DrivingList : ContentPage
    {
        private readonly ILogger _logger;
        public DrivingList()
        {
            _logger = LogManager.GetLogger(GetType().Name);
            InitializeComponent();
            CreateGroupHeaderTemplate();
            // ViewModel is set only through this callback, and the handlers below use it without a
            // null check.
            this.SetViewModel<DrivingListViewModel>(vm => ViewModel = vm);
        }

        DrivingListViewModel _viewModel;
        public DrivingListViewModel ViewModel
        {
            get => _viewModel;
            set
            {
                // Reassigning the same instance returns early without raising PropertyChanged.
                if (Equals(_viewModel, value))
                {
                    return;
                }

                _viewModel = value;
                OnPropertyChanged();

            }
        }
        static DrivingList _instance;

        public static DrivingList Instance
        {
            get
            {
                // The page is created on first read and reused after that; setting null makes the
                // next read build a new page.
                if (_instance == null)
                {
                    _instance = new DrivingList();
                }
                return _instance;
            }
            set
            {
                _instance = value;
            }
        }
        /// <summary>
        /// async void, so exceptions from the awaited calls are not returned to the caller.
        /// Polling starts before the refresh is awaited, so a page left meanwhile stops it in
        /// OnDisappearing.
        /// </summary>
        protected override async void OnAppearing()
        {
            _logger.Trace("{view} Appeared", nameof(DrivingList));
            base.OnAppearing();
            ViewModel.StartPollingForRouteChanges();

            await ViewModel.RefreshRoute();

            // All is true for an empty Deliveries, so a route with no stops is also reported as
            // completed.
            if (ViewModel.Deliveries.All(x => x.IsStopCompleted == true))
            {
                await ViewModel.RouteCompleted();
            }
        }

        protected override void OnDisappearing()
        {
            _logger.Trace("{view} Disappeared", nameof(DrivingList));
            base.OnDisappearing();

            // Clearing this flag is how this page stops the polling started in OnAppearing.
            ViewModel.PollingForRoute = false;
        }

        private async void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            (sender as ListView).SelectedItem = null;

            // The selection is already cleared, so the highlight resets even when a read-only list
            // ignores the tap.
            if (ViewModel.ReadOnly)
                return;

            if (e.Item == null)
                return;

            // The as-cast gives null for an item that is not a Stop, and that null is passed on.
            await ViewModel.OnDeliverySelected(e.Item as Stop);
        }

        private void Header_Tapped(object sender, EventArgs e)
        {
            // The direct casts throw unless the sender is a Button whose CommandParameter holds a
            // DeliveryGroup.
            var deliveryGroup = (DeliveryGroup)((Button)sender).CommandParameter;
            ViewModel.ExpandOrCollapseGroup(deliveryGroup);
        }
    }
}
