using System;
using System.Threading;
using Dorvetec.Driver.App.Models;
using Dorvetec.Driver.App.ViewModels.Route;
using Dorvetec.Driver.App.ViewModels.StopCard;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Xaml;

namespace Dorvetec.Driver.App.Views.Route
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RouteView : ContentPage
    {
        public RouteView()
        {
            InitializeComponent();
            SetHeader();
        }

        private async void Swipe_OnSwiped(object sender, EventArgs e)
        {
            var model = BindingContext as RouteViewModel;
            
            // Throws when the page is not bound to a RouteViewModel.
            if (model == null) throw new NullReferenceException();
            // A swipe while the route model is busy is ignored, so repeated swipes cannot queue a
            // second navigation.
            if(model.IsBusy) return;
           
            // The explicit casts throw InvalidCastException unless the sender is a SwipeView bound
            // to a StopCardViewModel.
            var stopModel = (StopCardViewModel) ((SwipeView) sender).BindingContext;
            
            Thread.Sleep(3000);
            
            await model.NavigateToDetailsPage(stopModel);
        }

        private void SetHeader()
        {
        }
    }
}
