/*
 * Validates a customer's signature for the current stop and uploads it as proof of delivery or
 * pickup, then closes the modal. ConsumerName, SignatureStream and SignaturePointCount are set
 * through their bindable properties. SaveAsync checks the name and the point count, sends the name
 * in upper case with the Base64 image, and marks the stop locally as signed. IsSaving drives
 * IsSaveEnabled, so a bound save button is disabled while a save runs.
 */
using AsyncAwaitBestPractices.MVVM;
using Microsoft.AppCenter.Crashes;
using System;
using System.IO;
using System.Threading.Tasks;
using Dorvetec.Driver.App.Models;
using Dorvetec.Driver.App.Extensions;
using Dorvetec.Driver.App.Interfaces;
using Dorvetec.Driver.App.Resx;
using Dorvetec.Driver.App.Services.UI;
using Dorvetec.Driver.App.Services;

namespace Dorvetec.Driver.App.ViewModels.Delivery
{
    public class SignatureViewModel : ViewModelBase
    {
        private readonly IRouteApi _routeApi;
        private readonly StopService _stopService;
        private readonly DialogService _dialogService;

        public SignatureViewModel(
            IRouteApi routeApi,
            StopService stopService,
            DialogService dialogService)
        {
            _routeApi = routeApi;
            _stopService = stopService;
            _dialogService = dialogService;
        }

        private string consumerName;
        public string ConsumerName
        {
            get => consumerName;
            set
            {
                if (string.Equals(consumerName, value, StringComparison.Ordinal)) return;
                consumerName = value;
                OnPropertyChanged(nameof(ConsumerName));
            }
        }

        private bool isSaving;
        public bool IsSaving
        {
            get => isSaving;
            set
            {
                if (isSaving == value) return;
                isSaving = value;
                // Raising IsSaveEnabled here keeps the derived property in step with every change
                // of IsSaving.
                OnPropertyChanged(nameof(IsSaveEnabled));
                OnPropertyChanged(nameof(IsSaving));
            }
        }

        public bool IsSaveEnabled => !IsSaving;

        private Stream signatureStream;
        public Stream SignatureStream
        {
            get => signatureStream;
            set
            {
                if (Equals(signatureStream, value)) return;

                signatureStream = value;
                OnPropertyChanged(nameof(SignatureStream));
            }
        }

        private int signaturePointCount;
        public int SignaturePointCount
        {
            get => signaturePointCount;
            set
            {
                if (signaturePointCount == value) return;

                signaturePointCount = value;
                OnPropertyChanged(nameof(SignaturePointCount));
            }
        }

        public async Task SaveAsync()
        {
            _logger.Trace("Begin save signature for delivery {id}", _stopService.CurrentStop.Id);
            // The name must be at least three characters long and not all whitespace. Spaces count
            // toward the length, so "Al" fails but " Al" passes.
            if (string.IsNullOrWhiteSpace(ConsumerName) || ConsumerName.Length < 3)
            {
                _dialogService.ShowToast(AppTranslations.Delivery_SignatureNameMissing);
                _logger.Info("Signature name missing");
                return;
            }

            // A missing stream or fewer than 50 points falls through to the too-short toast in the
            // else branch.
            if (SignatureStream != null && SignaturePointCount >= 50)
            {
                IsSaving = true;
                OnPropertyChanged(nameof(IsSaveEnabled));
                // The Base64 image is built before the try, and Service is filled in separately by
                // each branch below.
                var signature = new CreateSignatureContract
                {
                    FullName = ConsumerName.ToUpper(),
                    SignatureBase64 = SignatureStream.ToBase64()
                };
                try
                {
                    _logger.Info("sending POST to save signature");
                    _dialogService.ShowLoading(AppTranslations.Delivery_SignatureSaving);
                    if (_stopService.CurrentStop.GetStopAction() == "delivering")
                    {
                        signature.Service = "delivery";
                        await _routeApi.SaveSignatureAsync(_stopService.CurrentStop.Id, signature);
                        // The local proof gets a DeliverySignature whose Url is the literal
                        // "existing"; nothing from the API response is stored.
                        _stopService.CurrentStop.PickupDelivery.ProofOfDelivery.Signature = new DeliverySignature() { Url = "existing" };
                    }

                    if (_stopService.CurrentStop.GetStopAction() == "loading")
                    {
                        signature.Service = "pickup";
                        await _routeApi.SaveSignatureAsync(_stopService.CurrentStop.Id, signature);
                        _stopService.CurrentStop.PickupDelivery.ProofOfPickup.Signature = new DeliverySignature() { Url = "existing" };
                    }

                    // Both this return and the error return pass through finally, so the loading
                    // dialog is hidden and IsSaving reset after the modal is popped or the error
                    // toast is shown.
                    await PopModalAsync();
                    return;
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "Failed to save signature");
                    _dialogService.ShowToast(AppTranslations.Delivery_SignatureSavingError);
                    Crashes.TrackError(ex);
                    return;
                }
                finally
                {
                    _dialogService.HideLoading();
                    IsSaving = false;
                    OnPropertyChanged(nameof(IsSaveEnabled));
                }
            }
            else
            {
                _dialogService.ShowToast(AppTranslations.Delivery_SignatureToShortError);
            }

            // Reached only after the too-short toast, since both paths of the try return.
            _logger.Trace("End save signature");
        }
    }
}
