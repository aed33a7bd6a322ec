using System.Timers;
using AsyncAwaitBestPractices;
using AsyncAwaitBestPractices.MVVM;
using Microsoft.Extensions.Options;
using Plugin.SimpleAudioPlayer;
using ProgressRing.Forms.Plugin;
using Dorvetec.Driver.App.Configuration;
using Dorvetec.Driver.App.Services.Authentication;
using Dorvetec.Driver.App.Services.Database;
using Dorvetec.Driver.App.Services.Status;
using Dorvetec.Driver.App.ViewModels.Delivery;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Timer = System.Timers.Timer;
using ZXing.Net.Mobile.Forms;
using Dorvetec.Driver.App.Views.Dialogs;

namespace Dorvetec.Driver.App.Views.Delivery
{
    [XamlFilePath("Views/Delivery/StopView.xaml")]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class StopView : ContentPage
    {
        /// <summary>
        /// Wires this page's bindable properties to view-model paths by name; a misspelled path
        /// fails silently at runtime and leaves the property at its default, so renames in the view
        /// model must be mirrored here.
        /// </summary>
        private void Setup()
        {
            SetBinding(IsScanningEnabled, new Binding("IsScanningEnabled"));
            SetBinding(DeliveryConfirmationCheck, new Binding("DeliveringStop"));

            // Nested paths such as this one resolve against the page's BindingContext and yield
            // nothing while Stop, PickupDelivery or ScanData is null.
            SetBinding(BarcodeScannerCount, new Binding("Stop.PickupDelivery.ScanData.Scanned.Count"));

            SetBinding(LoadedBarcodeCount, new Binding("Stop.PickupDelivery.ScanData.Loaded.Count"));
            SetBinding(LoadedCheck, new Binding("LoadingStop"));

            // The same loaded count feeds two properties so both the plain and the select-all
            // layouts show it.
            SetBinding(LoadedBarcodeCountWithSelectAll, new Binding("Stop.PickupDelivery.ScanData.Loaded.Count"));
            SetBinding(PlannedBarcodeCountWithSelectAll, new Binding("Stop.PickupDelivery.ScanData.Planned.Count"));

            SetBinding(PackageOverlay, new Binding("ParcelSummary"));

            // Two-way so an override flag or reason entered on this page is written back into the
            // stop's scan data.
            SetBinding(RescanParcelOverride, new Binding("Stop.PickupDelivery.ScanData.Override", BindingMode.TwoWay));
            SetBinding(RescanParcelOverrideReason, new Binding("Stop.PickupDelivery.ScanData.OverrideReason", BindingMode.TwoWay));

            SetBinding(PhotoViewPhotoScan, new Binding("ScanCommand"));
            SetBinding(PhotoViewPhotoScanButton, new Binding("PhotoViewModel.TakePhotoCommand"));

            SetBinding(PhotoViewAddSignature, new Binding("HasPhoto"));
            // Two-way lets changes to the photo list made through this page reach the view model's
            // PhotoUrls.
            SetBinding(PhotoViewImageRepeater, new Binding("PhotoUrls", BindingMode.TwoWay));

            SetBinding(SignatureViewAddSignature, new Binding("HasSignature"));
            SetBinding(SignatureViewSignCommand, new Binding("TakeSignatureCommand"));

            SetBinding(OpenSignature, new Binding("HasSignature"));
            SetBinding(OpenSignatureIOS, new Binding("TakeSignatureCommand"));

            SetBinding(StopDeliveryReadonlyTemperature, new Binding("HasPickup"));
            SetBinding(StopDetailsHasPickup, new Binding("HasPickup"));
            SetBinding(OpenPickupScanning, new Binding("OpenPickupScanningCommand"));
            SetBinding(ReviewPodNoTrackedItemsRequired, new Binding("RequireTrackedItems"));
            SetBinding(ReviewPodNoTrackedItemsRegisteredHasItems, new Binding("HasRegisteredTrackedItems"));
            SetBinding(OpenTrackedItems, new Binding("OpenTrackedItemsCommand"));
            SetBinding(StopDetailsNoRegisteringHasRegisteredItems, new Binding("HasRegisteredTrackedItems"));
            SetBinding(StopDetailsNoTrackedItemsRequired, new Binding("RequireTrackedItems"));
            SetBinding(OpenTrackedItemsIOS, new Binding("OpenTrackedItemsCommand"));
            // Two-way means this page can write IsSaveEnabled as well as read it.
            SetBinding(SaveToggle, new Binding("IsSaveEnabled", BindingMode.TwoWay));
            SetBinding(SaveCommandButton, new Binding("SaveCommand"));
        }
    }
}
