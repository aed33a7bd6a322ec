using AsyncAwaitBestPractices.MVVM;
using Dorvetec.Driver.App.ViewModels.Delivery;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorvetec.Driver.App.Views.Delivery
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StopView : ContentPage
    {
        /// <summary>
        /// Bindings resolve against the BindingContext, which this constructor never sets; until
        /// one is assigned, every path here resolves to nothing.
        /// </summary>
        public StopView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each binding property builds a new Binding on every read, so no Binding instance is
        /// shared between the elements that use it.
        /// </summary>
        private static BindingBase OpenDrivingListCommandBinding => new Binding(nameof(StopViewModel.OpenDrivingListCommand));

        private static BindingBase AppMenuCommandBinding => new Binding(nameof(StopViewModel.AppMenuCommand));

        private static BindingBase RefreshCommandBinding => new Binding(nameof(StopViewModel.RefreshCommand));

        private static BindingBase IsRefreshingBinding => new Binding(nameof(StopViewModel.IsRefreshing));

        private static BindingBase DeliveringStopBinding => new Binding(nameof(StopViewModel.DeliveringStop));

        /// <summary>
        /// Dotted paths cannot use nameof, so a rename of Stop, PickupDelivery or ConsumerDetails
        /// is not caught at compile time and the binding fails quietly at run time.
        /// </summary>
        private static BindingBase ConsumerNameBinding => new Binding("Stop.PickupDelivery.ConsumerDetails.Name");

        private static BindingBase IsPickupBinding => new Binding("Stop.IsPickup");

        private static BindingBase DeliveryAddressBinding => new Binding("Stop.PickupDelivery.DeliveryAddressString");

        private static BindingBase ConsumerPhoneNumberBinding => new Binding("Stop.PickupDelivery.ConsumerDetails.PhoneNumber");

        private static BindingBase CallConsumerCommandBinding => new Binding(nameof(StopViewModel.CallConsumerCommand));

        private static BindingBase SenderInfoBinding => new Binding("Stop.PickupDelivery.SenderInfoString");

        private static BindingBase LoadingStopBinding => new Binding(nameof(StopViewModel.LoadingStop));

        private static BindingBase PickupAddressBinding => new Binding("Stop.PickupDelivery.PickupAddressString");

        private static BindingBase ServiceCodeBinding => new Binding("Stop.PickupDelivery.ServiceCode");
    }
}
