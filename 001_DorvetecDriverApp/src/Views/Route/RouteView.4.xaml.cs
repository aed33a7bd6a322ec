using AsyncAwaitBestPractices.MVVM;
using Dorvetec.Driver.App.ViewModels.Route;
using Dorvetec.Driver.App.ViewModels.Stops;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorvetec.Driver.App.Views.Route
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RouteView : ContentPage
    {
        public RouteView()
        {
            // Runs before InitializeComponent, so any element named in the XAML is still null at
            // this point.
            IgnoredEvents();

            // Builds the page's XAML content and assigns its named element fields.
            InitializeComponent();
        }
    }
}
