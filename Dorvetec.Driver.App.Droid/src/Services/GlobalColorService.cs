/*
 * Android implementation of IGlobalColorService, registered for DependencyService. Each call
 * converts the Forms colour with ToAndroid and sets it on the window of the activity in
 * Forms.Context.
 */
using Android.App;
using Dorvetec.Driver.App.Droid.Services;
using Dorvetec.Driver.App.Styling;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: Dependency(typeof(GlobalColorService))]

namespace Dorvetec.Driver.App.Droid.Services
{
    /// <summary>Colours the system bars of the activity's window.</summary>
    public class GlobalColorService : IGlobalColorService
    {
        /// <summary>
        /// Forms.Context must be an Activity, or the cast throws.
        /// </summary>
        public void SetStatusBarColor(Color color) => ((Activity)Forms.Context).Window.SetStatusBarColor(color.ToAndroid());

        public void SetNavigationBarColor(Color color) => ((Activity)Forms.Context).Window.SetNavigationBarColor(color.ToAndroid());
    }
}
