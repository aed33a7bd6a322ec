using System.Threading;
using Xamarin.Forms;
using Dorvetec.Driver.App.Views.Route;
using Dorvetec.Driver.App.Services;
using Dorvetec.Driver.App.Services.Logging;
using Dorvetec.Driver.App.Services.Settings;
using Dorvetec.Driver.App.Services.Tracking;
using Dorvetec.Driver.App.Styling;
using Xamarin.Forms.Xaml;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Xamarin.Essentials;
using Newtonsoft.Json;

namespace Dorvetec.Driver.App
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class App : Xamarin.Forms.Application
	{
		public App ()
		{
			// Both the UI thread culture and the resource culture follow the device language, and
			// they are set before InitializeComponent so XAML resources load translated.
			Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.InstalledUICulture;
			Resx.AppTranslations.Culture = System.Globalization.CultureInfo.InstalledUICulture;

			InitializeComponent();

			Startup.Init();
		}

		protected override void OnStart()
		{
			// Startup.Init passes its errors on, so a null provider means startup did not run and
			// the app shows no page.
			if (Startup.ServiceProvider == null)
			{
				return;
			}

			// Deserialized dates are converted to device local time across every JsonConvert call.
			JsonConvert.DefaultSettings = () => new JsonSerializerSettings
			{
				DateTimeZoneHandling = DateTimeZoneHandling.Local
			};

			var os = DeviceInfo.Platform == DevicePlatform.Android ? "Android" : "iOS";

			AppCenter.Start(Startup.Configuration[$"AppCenter_{os}"],
				typeof(Analytics), typeof(Crashes));

			// Each crash report gets the compressed log files attached, resolved lazily when the
			// report is sent.
			Crashes.GetErrorAttachments = (report) =>
			{
				var logFileService = (LogFileService)Startup.ServiceProvider.GetService(typeof(LogFileService));
				return logFileService.GetCompressedLogs();
			};

			LocalTrackingPersistanceService.Purge();
			var userStore = (UserStore) Startup.ServiceProvider.GetService(typeof(UserStore));

			DynamicTheme.Load();

			// The first page depends on a saved login: the route view inside a themed navigation
			// bar, otherwise the login view. A saved login skips the login view, so the haulier
			// configuration that the login view loads is loaded here.
			MainThread.BeginInvokeOnMainThread(async () =>
			{
				if (userStore.HasSavedLogin)
				{
					await ((SettingsHelper)Startup.ServiceProvider.GetService(typeof(SettingsHelper))).LoadHaulierConfiguration();
				}
				MainPage = userStore.HasSavedLogin ? (Page) new NavigationPage(RouteView.Instance)
				{
					BarBackgroundColor =  DynamicTheme.HeaderColor
				} : new Views.LoginView();
			});
		}

		protected override void OnSleep ()
		{
		}

		protected override void OnResume ()
		{
		}
	}
}
