/*
 * Code-behind for an overlay view whose constructor only loads its compiled XAML layout.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorvetec.Driver.App.Views.Delivery {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SuccessfulStopOverlay : ContentView {
        
        public SuccessfulStopOverlay() {
            InitializeComponent();
        }
    }
}
