/*
 * Captures a photo with the rear camera, uploads it as Base64 for the current stop, and keeps the
 * stop's proof-of-delivery or proof-of-pickup URL list in step with the server; it can also delete
 * a photo after the user confirms. Both commands read the current stop and route from the shared
 * StopService. They choose the "delivery" or "pickup" service from the stop's action, call
 * IRouteApi, and then raise PhotoUrlsUpdated so a listener can redraw. Each command shows a
 * loading dialog during the network call. Errors become a log entry, an App Center error report
 * and a toast rather than an exception.
 */
using AsyncAwaitBestPractices.MVVM;
using Microsoft.AppCenter.Crashes;
using Plugin.Media;
using System.IO;
using System.Threading.Tasks;
using System;
using Dorvetec.Driver.App.Extensions;
using Dorvetec.Driver.App.Interfaces;
using Dorvetec.Driver.App.Resx;
using Dorvetec.Driver.App.Services.UI;
using Dorvetec.Driver.App.Services;
using NLog;
using Dorvetec.Driver.App.Models;

namespace Dorvetec.Driver.App.ViewModels.Delivery
{
    public class PhotoViewModel
    {
        private readonly IRouteApi _routeApi;
        private readonly DialogService _dialogService;
        private readonly StopService _stopService;
        private readonly ILogger _logger;
        /// <summary>
        /// Raised with null event args after any upload or delete that gets past the early returns
        /// without an exception, even when the stop's action matched neither branch.
        /// </summary>
        public event EventHandler PhotoUrlsUpdated;

        public IAsyncCommand TakePhotoCommand { get; }
        public IAsyncCommand DeletePhotoCommand { get; }

        public PhotoViewModel(
            IRouteApi routeApi,
            DialogService dialogService,
            StopService stopService)
        {
            _routeApi = routeApi;
            _dialogService = dialogService;
            _stopService = stopService;
            // The logger is named after the runtime type, so a subclass logs under its own name.
            _logger = LogManager.GetLogger(GetType().Name);

            TakePhotoCommand = new AsyncCommand(TakePhotoAsync);
            DeletePhotoCommand = new AsyncCommand(DeletePhotoAsync);
        }

        private async Task TakePhotoAsync()
        {
            _logger.Trace("Begin take photo");
            try
            {
                // When the media plugin reports it is not supported after Initialize, nothing is
                // shown and control falls through to the final HideLoading.
                await CrossMedia.Current.Initialize();

                if (CrossMedia.IsSupported)
                {
                    _logger.Info("Taking photo");
                    // The options turn on cropping, use the rear camera at medium size with
                    // compression quality 65 and drop metadata. A user who backs out of the camera
                    // gets null here.
                    var photo = await CrossMedia.Current.TakePhotoAsync(new Plugin.Media.Abstractions.StoreCameraMediaOptions
                    {
                        AllowCropping = true,
                        CompressionQuality = 65,
                        DefaultCamera = Plugin.Media.Abstractions.CameraDevice.Rear,
                        PhotoSize = Plugin.Media.Abstractions.PhotoSize.Medium,
                        SaveMetaData = false

                    });

                    if (photo is null)
                    {
                        _logger.Info("photo was null, returning");
                        // This return skips the final HideLoading, which needs nothing because the
                        // loading dialog is shown only after this check.
                        return;
                    }

                    _dialogService.ShowLoading(AppTranslations.Delivery_PhotoUploadLoading);

                    _logger.Info("Uploading photo to delivery {id} on route {routeNumber}",
                        _stopService.CurrentStop.Id,
                        _stopService.CurrentRoute.RouteNumber);

                    // The whole image stream becomes one Base64 string, which whichever branch
                    // below matches sends.
                    var photoBase64 = photo.GetStream().ToBase64();

                    string url;

                    // The stop action picks the target. "delivering" uploads as "delivery" and
                    // appends to ProofOfDelivery, while "loading" uploads as "pickup" and appends
                    // to ProofOfPickup. Any other action uploads nothing. The URL returned by the
                    // API is added locally, and the list is created on first use.
                    if(_stopService.CurrentStop.GetStopAction() == "delivering") {
                        url = await _routeApi.SavePhotoAsync(_stopService.CurrentStop.Id, new CreatePhotoContract
                        {
                            PhotoBase64 = photoBase64,
                            Service = "delivery"
                        });

                        var pod = _stopService.CurrentStop.PickupDelivery.ProofOfDelivery;
                        if (pod.PhotoUrls is null)
                            pod.PhotoUrls = new System.Collections.Generic.List<string>();

                        pod.PhotoUrls.Add(url);
                    }

                    if (_stopService.CurrentStop.GetStopAction() == "loading") {
                        url = await _routeApi.SavePhotoAsync(_stopService.CurrentStop.Id, new CreatePhotoContract
                        {
                            PhotoBase64 = photoBase64,
                            Service = "pickup"
                        });

                        var pop = _stopService.CurrentStop.PickupDelivery.ProofOfPickup;
                        if (pop.PhotoUrls is null)
                            pop.PhotoUrls = new System.Collections.Generic.List<string>();

                        pop.PhotoUrls.Add(url);
                    }

                    PhotoUrlsUpdated?.Invoke(this, null);
                }
            }
            catch (TaskCanceledException)
            {
                _logger.Info("Cancel taking photo");
                // A cancelled or timed-out upload comes after the loading dialog was shown.
                _dialogService.HideLoading();
                return;
            }
            catch (Exception ex)
            {
                // Any other failure, whether from the camera, the stream or the API, is logged,
                // reported and shown as a toast, and control then reaches the final HideLoading.
                _logger.Warn(ex, "Failed taking photo");
                Crashes.TrackError(ex);
                _dialogService.ShowToast(AppTranslations.Delivery_PhotoUploadError);
            }

            // Both normal completion and the error path end here, and a cancel hides it above, so a
            // loading dialog shown before a failure is always hidden.
            _dialogService.HideLoading();
        }

        /// <summary>
        /// The delete call takes only the stop id and the service name, and the matching local list
        /// then loses its last entry: ["a","b"] becomes ["a"]. Declining the confirm dialog returns
        /// before any loading dialog is shown, so the final HideLoading is skipped on that path
        /// only.
        /// </summary>
        private async Task DeletePhotoAsync()
        {
            _logger.Trace("Deleting photo");

            try
            {
                if (!await _dialogService.ConfirmAsync(AppTranslations.common_Confirm, AppTranslations.Delivery_PhotoDeleteConfirm)) return;

                _dialogService.ShowLoading(AppTranslations.Delivery_PhotoDeleteLoading);

                if (_stopService.CurrentStop.GetStopAction() == "delivering")
                {
                    await _routeApi.DeletePhotoAsync(_stopService.CurrentStop.Id, new DeletePhotoContract { Service = "delivery"});
                    _stopService.CurrentStop.PickupDelivery.ProofOfDelivery.PhotoUrls.RemoveAt(_stopService.CurrentStop.PickupDelivery.ProofOfDelivery.PhotoUrls.Count - 1);
                }

                if (_stopService.CurrentStop.GetStopAction() == "loading")
                {
                    await _routeApi.DeletePhotoAsync(_stopService.CurrentStop.Id, new DeletePhotoContract { Service = "pickup" });
                    _stopService.CurrentStop.PickupDelivery.ProofOfPickup.PhotoUrls.RemoveAt(_stopService.CurrentStop.PickupDelivery.ProofOfPickup.PhotoUrls.Count - 1);
                }
                PhotoUrlsUpdated?.Invoke(this, null);

            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Failed to delete photo");
                Crashes.TrackError(ex);
                _dialogService.ShowToast(AppTranslations.Delivery_PhotoUploadError);
            }

            _dialogService.HideLoading();
        }
    }
}
