/*
 * Builds the stop page's visual tree in code, binding each control by property path against the
 * page's binding context. A grid layers a pull-to-refresh scroll view of the stop's details and
 * action buttons under two result overlays. Small factory methods build the address and command
 * buttons, and static properties supply the bindings they share. The scroll view, photo box and
 * both overlays are kept in fields.
 */
using AsyncAwaitBestPractices.MVVM;
using Dorvetec.Driver.App.Components.Behaviours;
using Dorvetec.Driver.App.Extensions;
using Dorvetec.Driver.App.Styling;
using Dorvetec.Driver.App.ViewModels.Delivery;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorvetec.Driver.App.Views.Delivery
{
    public partial class StopView : ContentPage
    {
        private ScrollView DeliveryScrollView;
        private StackLayout PhotoBox;
        /// <summary>
        /// Both overlays start invisible and fully transparent; they share the grid's single cell
        /// with the refresh view and are added after it, so whichever is shown covers the page.
        /// </summary>
        private ContentView successOverlay;
        private ContentView failedOverlay;

        /// <summary>
        /// Builds the page in code: the stop and its actions in a pull-to-refresh scroll view, with
        /// the two result overlays on top, hidden until a save.
        /// </summary>
        private void InitializeComponent()
        {
            Visual = VisualMarker.Material;
            SetBinding(TitleProperty, ConsumerNameBinding);

            var logo = new Image { Source = "logo.png", WidthRequest = 100 };
            var appMenuTap = new TapGestureRecognizer();
            appMenuTap.SetBinding(TapGestureRecognizer.CommandProperty, AppMenuCommandBinding);
            logo.GestureRecognizers.Add(appMenuTap);
            NavigationPage.SetTitleView(this, logo);

            var drivingListItem = new ToolbarItem();
            drivingListItem.SetBinding(MenuItem.TextProperty, Translate("RouteView_Stop"));
            drivingListItem.SetBinding(MenuItem.CommandProperty, OpenDrivingListCommandBinding);
            ToolbarItems.Add(drivingListItem);

            var consumerNameLabel = new Label { FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)) };
            consumerNameLabel.SetBinding(Label.TextProperty, ConsumerNameBinding);

            var senderInfoLabel = new Label();
            senderInfoLabel.SetBinding(Label.TextProperty, SenderInfoBinding);
            senderInfoLabel.SetBinding(IsVisibleProperty, IsPickupBinding);

            var phoneButton = new Button();
            phoneButton.SetBinding(Button.TextProperty, ConsumerPhoneNumberBinding);
            phoneButton.SetBinding(Button.CommandProperty, CallConsumerCommandBinding);

            var parcelsList = new ListView
            {
                HasUnevenRows = true,
                SelectionMode = ListViewSelectionMode.None,
                ItemTemplate = new DataTemplate(new ParcelSummaryTemplate { parentValues = new object[] { this } }.LoadDataTemplate)
            };
            parcelsList.SetBinding(ListView.ItemsSourceProperty, nameof(StopViewModel.ParcelSummary));
            parcelsList.SetBinding(IsVisibleProperty, nameof(StopViewModel.IsScanningEnabled));

            PhotoBox = new StackLayout();
            BindableLayout.SetItemTemplate(PhotoBox, CreatePhotoTemplate());
            PhotoBox.SetBinding(BindableLayout.ItemsSourceProperty, nameof(StopViewModel.PhotoUrls));

            DeliveryScrollView = new ScrollView
            {
                Content = new StackLayout
                {
                    Padding = new Thickness(12),
                    Children =
                    {
                        consumerNameLabel,
                        CreateAddressButton(DeliveryAddressBinding, DeliveringStopBinding),
                        CreateAddressButton(PickupAddressBinding, LoadingStopBinding),
                        senderInfoLabel,
                        phoneButton,
                        CreateStopDetailsLayout(),
                        CreateCommandButton("DeliveryView_Scan", nameof(StopViewModel.ScanCommand), nameof(StopViewModel.IsScanningEnabled)),
                        parcelsList,
                        CreateCommandButton("DeliveryView_Scan_Pickups", nameof(StopViewModel.OpenPickupScanningCommand), nameof(StopViewModel.HasPickup)),
                        CreateCommandButton("DeliveryView_Tracked_Items", nameof(StopViewModel.OpenTrackedItemsCommand), nameof(StopViewModel.RequireTrackedItems)),
                        CreateCommandButton("DeliveryView_AddImage", "PhotoViewModel.TakePhotoCommand"),
                        PhotoBox,
                        CreateCommandButton("DeliveryView_Sign", nameof(StopViewModel.TakeSignatureCommand)),
                        CreateCommandButton("DeliveryView_Select_Status", nameof(StopViewModel.SaveCommand))
                    }
                }
            };

            var refreshView = new RefreshView { Content = DeliveryScrollView };
            refreshView.SetBinding(RefreshView.CommandProperty, RefreshCommandBinding);
            refreshView.SetBinding(RefreshView.IsRefreshingProperty, IsRefreshingBinding);

            successOverlay = new SuccessfulStopOverlay { IsVisible = false, Opacity = 0 };
            failedOverlay = new UnsuccessfulStopOverlay { IsVisible = false, Opacity = 0 };

            Content = new Grid { Children = { refreshView, successOverlay, failedOverlay } };
        }

        private static BindingBase Translate(string key)
        {
            // Calls the markup extension outside XAML with no service provider and returns the
            // binding it yields for the translation key.
            return new TranslateExtension { Text = key }.ProvideValue(null);
        }

        /// <summary>
        /// A short press opens directions to the stop, a long press copies the address.
        /// </summary>
        private Button CreateAddressButton(BindingBase address, BindingBase isVisible)
        {
            var button = new Button();
            button.SetBinding(Button.TextProperty, address);
            button.SetBinding(IsVisibleProperty, isVisible);

            // The behaviour tells short and long presses apart and raises each as its own event,
            // which is routed to a separate handler on this page.
            var pressBehavior = new PressButtonBehavior();
            pressBehavior.ShortPressed += PressBehavior_OnShortPressed;
            pressBehavior.LongPressed += PressBehavior_OnLongPressed;
            button.Behaviors.Add(pressBehavior);
            return button;
        }

        private static TapGestureRecognizer CreateTap(System.EventHandler tapped)
        {
            var tap = new TapGestureRecognizer();
            tap.Tapped += tapped;
            return tap;
        }

        private static Button CreateCommandButton(string textKey, string commandPath, string isVisiblePath = null)
        {
            var button = new Button { BackgroundColor = DynamicTheme.AccentColor };
            button.SetBinding(Button.TextProperty, Translate(textKey));
            // The command is a binding path, so a dotted path such as
            // PhotoViewModel.TakePhotoCommand reaches into a nested object; when no visibility
            // path is given, the button stays visible.
            button.SetBinding(Button.CommandProperty, commandPath);
            if (isVisiblePath != null)
            {
                button.SetBinding(IsVisibleProperty, isVisiblePath);
            }
            return button;
        }

        /// <summary>
        /// Each of these properties creates a new Binding on every read, so a binding used twice,
        /// such as the consumer name on the page title and on the label, gives each target its own
        /// instance.
        /// </summary>
        private static BindingBase OpenDrivingListCommandBinding => new Binding(nameof(StopViewModel.OpenDrivingListCommand));

        private static BindingBase AppMenuCommandBinding => new Binding(nameof(StopViewModel.AppMenuCommand));

        private static BindingBase RefreshCommandBinding => new Binding(nameof(StopViewModel.RefreshCommand));

        private static BindingBase IsRefreshingBinding => new Binding(nameof(StopViewModel.IsRefreshing));

        private static BindingBase DeliveringStopBinding => new Binding(nameof(StopViewModel.DeliveringStop));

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
