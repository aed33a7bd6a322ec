/*
 * Login page that gets its LoginViewModel through SetViewModel and moves focus to the user name
 * field whenever the view model raises MissingUserName. Each time the page appears, it recolors
 * the navigation bar and then awaits the view model's InitAsync.
 */
using NLog;
using System;
using System.Diagnostics;
using Dorvetec.Driver.App.Services;
using Dorvetec.Driver.App.Styling;
using Dorvetec.Driver.App.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorvetec.Driver.App.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginView : ContentPage
    {
        private readonly ILogger _logger;
        private LoginViewModel _viewModel;
        /// <summary>
        /// Raises a change notification only when a different view model is assigned.
        /// </summary>
        public LoginViewModel ViewModel { get => _viewModel; set { if (!object.Equals(_viewModel, value)) { _viewModel = value; OnPropertyChanged(nameof(ViewModel)); } } }

        public LoginView()
        {
            _logger = LogManager.GetLogger(GetType().Name);
            InitializeComponent();

            this.SetViewModel<LoginViewModel>(vm => ViewModel = vm);
            // Relies on SetViewModel having already assigned ViewModel; if it has not, this
            // subscription dereferences null.
            ViewModel.MissingUserName += (s, e) => UserNameInput.Focus();
        }

        protected override async void OnAppearing()
        {
            _logger.Trace("{view} Appeared", nameof(LoginView));
            base.OnAppearing();
            DependencyService.Get<IGlobalColorService>().SetNavigationBarColor(DynamicTheme.HeaderColor);
            // Runs after the bar color is set, so initialization starts with the header styling
            // already applied.
            await ViewModel.InitAsync();
        }

        protected override void OnDisappearing()
        {
            _logger.Trace("{view} Disappeared", nameof(LoginView));
            base.OnDisappearing();
        }
    }
}
