namespace Dorvetec.Driver.App.Views.Delivery {
    [global::Xamarin.Forms.Xaml.XamlCompilation(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class SuccessfulStopOverlay : global::Xamarin.Forms.ContentView {
        
        /// <summary>
        /// The check-mark animation is declared in the XAML and set to loop and play automatically.
        /// </summary>
        public SuccessfulStopOverlay() {
            this.InitializeComponent();
        }
    }
}
