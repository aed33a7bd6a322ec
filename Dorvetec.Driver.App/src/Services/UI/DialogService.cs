/*
 * Wraps Acr.UserDialogs so that every dialog call runs on the main thread, which lets view models
 * call it from any thread. Button labels come from the app's translations.
 */
using Acr.UserDialogs;
                      
using System;
using System.Threading.Tasks;
using Dorvetec.Driver.App.Resx;

using Xamarin.Essentials;

namespace Dorvetec.Driver.App.Services.UI
{
    public class DialogService
    {
        private readonly IUserDialogs _userDialogs;
        public DialogService()
        {
            _userDialogs = UserDialogs.Instance;
        }

        public void HideLoading()
        {

            // The work is queued rather than awaited, so ShowLoading and HideLoading return before
            // the overlay actually changes.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                _userDialogs.HideLoading();
            });
        }

        public void ShowLoading(string text = null)
        {
            MainThread.BeginInvokeOnMainThread(() =>
            {
                _userDialogs.ShowLoading(text, MaskType.Gradient);
            });
        }

        public void ShowToast(string text, bool top = false)
        {
            // The toast shows for 5 s, at the bottom unless top is set.
            MainThread.BeginInvokeOnMainThread(() => _userDialogs.Toast(new ToastConfig(text)
            {
                Duration = TimeSpan.FromSeconds(5),
                Position = top ? ToastPosition.Top : ToastPosition.Bottom
            }));
        }

        public async Task ShowAlertAsync(string text)
        {
            // Awaits the whole dialog, so the task completes only after the alert is dismissed.
            await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                await _userDialogs.AlertAsync(text);
            });
        }


        public async Task<bool> ConfirmAsync(string title, string message)
        {
            return await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // The library takes the message before the title, hence the swapped order; the Yes
                // and No labels come from translations.
                return await _userDialogs.ConfirmAsync(message, title, AppTranslations.common_Yes, AppTranslations.common_No);
            });
        }

        public async Task<string> ActionSheetAsync(string title, params string[] buttons)
        {
            return await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                // There is no destructive button and no cancellation token; the result is the text
                // of the button that was tapped.
                return await _userDialogs.ActionSheetAsync(title, AppTranslations.common_Cancel, null, default, buttons);
            });
        }

        public async Task<string> PromptAsync(string title, string message = null)
        {
            var result = await MainThread.InvokeOnMainThreadAsync(async () =>
            {
                return await _userDialogs.PromptAsync(message, title, okText: "OK", cancelText: AppTranslations.common_Cancel, AppTranslations.common_Write_Comment_Here);
            });
            // Cancelling yields an empty string, which callers cannot tell apart from confirming
            // an empty entry.
            return result.Ok ? result.Value : "";
        }
    }
}
