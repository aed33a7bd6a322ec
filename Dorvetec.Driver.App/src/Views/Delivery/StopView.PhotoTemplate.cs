using Xamarin.Forms;

namespace Dorvetec.Driver.App.Views.Delivery {
    public partial class StopView : global::Xamarin.Forms.ContentPage {

        /// <summary>
        /// Builds the template for one stop photo; each item's binding context is the photo's web
        /// address, which the image visibility and source both bind to.
        /// </summary>
        private global::Xamarin.Forms.DataTemplate CreatePhotoTemplate() {
            return new global::Xamarin.Forms.DataTemplate(() => {
                global::Xamarin.Forms.Grid layout = new global::Xamarin.Forms.Grid();
                layout.Margin = new global::Xamarin.Forms.Thickness(15d);

                global::Xamarin.Forms.TapGestureRecognizer tapForImageView = new global::Xamarin.Forms.TapGestureRecognizer();
                // The command lives on the page's view model, not on the photo item, so the
                // binding walks up to the enclosing StopView.
                global::Xamarin.Forms.RelativeBindingSource stopViewSource = new global::Xamarin.Forms.RelativeBindingSource(global::Xamarin.Forms.RelativeBindingSourceMode.FindAncestor, typeof(StopView));
                tapForImageView.SetBinding(global::Xamarin.Forms.TapGestureRecognizer.CommandProperty, new global::Xamarin.Forms.Binding("ViewModel.PhotoViewModel.DeletePhotoCommand", source: stopViewSource));
                // A double tap deletes, so a single accidental tap never removes a photo.
                tapForImageView.NumberOfTapsRequired = 2;
                layout.GestureRecognizers.Add(tapForImageView);

                global::Xamarin.Forms.Image image = new global::Xamarin.Forms.Image();
                image.SetBinding(global::Xamarin.Forms.VisualElement.IsVisibleProperty, ".");
                image.HeightRequest = 100d;

                global::Xamarin.Forms.UriImageSource uriImageSource = new global::Xamarin.Forms.UriImageSource();
                // Caching is off, so each address is fetched again every time it is shown.
                uriImageSource.CachingEnabled = false;
                uriImageSource.SetBinding(global::Xamarin.Forms.UriImageSource.UriProperty, ".");
                image.Source = uriImageSource;

                layout.Children.Add(image);
                return layout;
            });
        }
    }
}
