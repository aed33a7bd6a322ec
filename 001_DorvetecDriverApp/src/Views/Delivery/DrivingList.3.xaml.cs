using Microsoft.Extensions.Logging;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Dorvetec.Driver.App.Models;
using Dorvetec.Driver.App.Resources;
using Dorvetec.Driver.App.ViewModels.Datails;
using Dorvetec.Driver.App.ViewModels.Home;

namespace Dorvetec.Driver.App.Views.Delivery
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class DrivingList : ContentPage
    {
        /// <summary>
        /// Page listing the stops on a route; its layout and bindings come from the paired XAML
        /// file.
        /// </summary>
        public DrivingList()
        {
            // Builds the XAML elements; named elements stay null until this has run.
            InitializeComponent();
        }
    }
}
