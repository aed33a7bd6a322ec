/*
 * Shows the summary of a finished route. LoadAsync asks IRouteApi for the current route's summary,
 * then either copies its figures into Summary or fills in defaults when none comes back, and sets
 * DidLoad. Any exception hides the loader, reports the error and returns to the route view.
 * GoBackCommand runs that same return.
 */
using Microsoft.AppCenter.Crashes;
using System;
using System.Windows.Input;
using System.Threading.Tasks;
using Dorvetec.Driver.App.Interfaces;
using Dorvetec.Driver.App.Models;
using Dorvetec.Driver.App.Resx;
using Dorvetec.Driver.App.Services;
using Dorvetec.Driver.App.Services.UI;
using Dorvetec.Driver.App.Views.Route;
using Xamarin.Forms;

namespace Dorvetec.Driver.App.ViewModels.Route
{
    public class RouteCompletedViewModel : ViewModelBase
    {
        private readonly StopService _stopService;
        private readonly IRouteApi _routeApi;
        private readonly DialogService _dialogService;
        /// <summary>
        /// Starts as a new object, so Summary and DidReceiveFiveStars can be read by bindings
        /// before LoadAsync finishes.
        /// </summary>
        private RouteSummary _summary = new RouteSummary();
        private bool _didLoad;
        private ICommand _goBackCommand;

        public RouteSummary Summary
        {
            get => _summary;
            set
            {
                if (Equals(_summary, value))
                {
                    return;
                }

                _summary = value;
                OnPropertyChanged(nameof(DidReceiveFiveStars));
                OnPropertyChanged(nameof(Summary));
            }
        }

        /// <summary>
        /// True when at least one five-star rating was received.
        /// </summary>
        public bool DidReceiveFiveStars => Summary.NumberOfFiveStars > 0;

        public bool DidLoad
        {
            get => _didLoad;
            // Only LoadAsync sets this, and only after a summary or the defaults are in place.
            private set
            {
                if (_didLoad == value)
                {
                    return;
                }

                _didLoad = value;
                OnPropertyChanged(nameof(DidLoad));
            }
        }

        public ICommand GoBackCommand
        {
            get => _goBackCommand;
            set
            {
                if (Equals(_goBackCommand, value))
                {
                    return;
                }

                _goBackCommand = value;
                OnPropertyChanged(nameof(GoBackCommand));
            }
        }

        /// <summary>
        /// GoBackCommand is created here; the parameterless constructor leaves it and every service
        /// unset.
        /// </summary>
        public RouteCompletedViewModel(StopService stopService, IRouteApi routeApi, DialogService dialogService)
        {
            _stopService = stopService;
            _routeApi = routeApi;
            _dialogService = dialogService;
            GoBackCommand = new Command(GoBack);
        }

        public RouteCompletedViewModel()
        {
        }

        public async Task LoadAsync()
        {
            _logger.Trace("Begin loading {viewModel} for route {routeNumber}", nameof(RouteCompletedViewModel), _stopService.CurrentRoute?.RouteNumber);
            try
            {
                _dialogService.ShowLoading(AppTranslations.common_Loading);
                _logger.Info("Fetching route summary");
                // If CurrentRoute is null this line throws, and the catch below sends the user
                // back to the route view.
                var response = await _routeApi.GetSummaryAsync(_stopService.CurrentRoute.Id);
                if (response != null)
                {
                    // Fields are set on the existing Summary object rather than replacing it, so
                    // the Summary setter is not called; DidReceiveFiveStars is announced below.
                    Summary.AverageInTimePercent = response.AverageInTimePercent;
                    Summary.AverageRating = response.AverageRating;
                    Summary.NumberOfRatingsReceived = response.NumberOfRatingsReceived;
                    Summary.NumberOfStops = response.NumberOfStops;
                    Summary.NumberOfFiveStars = response.NumberOfFiveStars;
                }
                else
                {
                    // The defaults show zero ratings and stops with a 100% in-time rate.
                    // NumberOfFiveStars keeps whatever value it already had.
                    _logger.Info("no summary found, displaying default summary");
                    Summary.AverageRating = decimal.Zero;
                    Summary.NumberOfRatingsReceived = 0;
                    Summary.NumberOfStops = 0;
                    Summary.AverageInTimePercent = decimal.One;
                }

                DidLoad = true;
                OnPropertyChanged(nameof(DidLoad));
                // Summary is announced by hand so bindings reread the fields that were set in
                // place above.
                OnPropertyChanged(nameof(Summary));
                OnPropertyChanged(nameof(DidReceiveFiveStars));
                _dialogService.HideLoading();
            }
            catch (Exception e)
            {
                _logger.Warn(e, "Failed to fetch summary");
                _dialogService.HideLoading();
                Crashes.TrackError(e);
                // After a failed load, the route view replaces the current page instead of showing
                // an empty summary.
                GoBack();
            }
        }

        private void GoBack()
        {
            SetMainPage(new RouteView());
        }
    }
}
