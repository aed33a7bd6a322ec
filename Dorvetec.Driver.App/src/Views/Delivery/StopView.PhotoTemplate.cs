/*
 * Builds the item template for a photo list. Each item's binding context supplies the image URI,
 * while a double tap on the cell runs a command taken from the enclosing StopView's view model.
 */
using Xamarin.Forms;

namespace Dorvetec.Driver.App.Views.Delivery {
    public partial class StopView : ContentPage {

        private DataTemplate CreatePhotoTemplate() {
            return new DataTemplate(() => {
                Grid layout = new Grid();
                layout.Margin = new Thickness(15);

                TapGestureRecognizer tapForImageView = new TapGestureRecognizer();
                // The item's binding context is the photo itself, so the command has to be reached
                // by walking up the visual tree to the hosting StopView.
                RelativeBindingSource stopViewSource = new RelativeBindingSource(RelativeBindingSourceMode.FindAncestor, typeof(StopView));
                tapForImageView.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("ViewModel.PhotoViewModel.DeletePhotoCommand", source: stopViewSource));
                tapForImageView.NumberOfTapsRequired = 2;
                layout.GestureRecognizers.Add(tapForImageView);

                Image image = new Image();
                image.SetBinding(VisualElement.IsVisibleProperty, ".");
                image.HeightRequest = 100;

                UriImageSource uriImageSource = new UriImageSource();
                // With caching off, the image is fetched from the URI each time it loads.
                uriImageSource.CachingEnabled = false;
                uriImageSource.SetBinding(UriImageSource.UriProperty, ".");
                image.Source = uriImageSource;

                layout.Children.Add(image);
                return layout;
            });
        }
    }
}
