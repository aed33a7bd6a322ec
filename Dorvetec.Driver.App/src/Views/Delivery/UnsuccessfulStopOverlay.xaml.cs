/*
 * Code-behind for a XAML content view whose constructor only loads its compiled markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorvetec.Driver.App.Views.Delivery
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class UnsuccessfulStopOverlay : ContentView
    {
        public UnsuccessfulStopOverlay()
        {
            InitializeComponent();
        }
    }
}
