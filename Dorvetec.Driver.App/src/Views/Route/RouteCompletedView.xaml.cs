/*
 * Code-behind for a Xamarin.Forms page: the constructor builds the XAML and takes its view model
 * through a callback into the ViewModel setter, and each appearance logs and reloads it.
 */
using NLog;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Dorvetec.Driver.App.ViewModels.Route;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace Dorvetec.Driver.App.Views.Route
{

	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class RouteCompletedView : ContentPage
	{
		private readonly NLog.ILogger _logger;

		public RouteCompletedViewModel ViewModel
		{
			get => this.viewmodel!;
			set
			{
				// Skips the change notification when an equal view model is assigned again.
				if (Equals(this.viewmodel, value))
				{
					return;
				}
				this.viewmodel = value;
				this.OnPropertyChanged(nameof(ViewModel));
			}
		}

		private RouteCompletedViewModel? viewmodel;

		public RouteCompletedView()
		{
			this._logger = LogManager.GetLogger(this.GetType().Name);
			this.InitializeComponent();
			// The lambda routes the supplied view model through the setter so PropertyChanged
			// fires.
			this.SetViewModel((RouteCompletedViewModel vm) => this.ViewModel = vm);
		}

		protected override async void OnAppearing()
		{
			this._logger.Trace("{view} Appeared", nameof(RouteCompletedView));
			base.OnAppearing();
			// Runs on every appearance and needs ViewModel already set.
			await this.ViewModel.LoadAsync();
		}

		protected override void OnDisappearing()
		{
			this._logger.Trace("{view} Disappeared", nameof(RouteCompletedView));
			base.OnDisappearing();
		}
	}
}
