// Stand-in for the Acr.UserDialogs package: dialogs wait in a queue that the host shows and answers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Acr.UserDialogs
{
    public enum MaskType
    {
        Black,
        Gradient
    }

    public enum ToastPosition
    {
        Top,
        Bottom
    }

    public class ToastConfig
    {
        public ToastConfig(string message) => Message = message;

        public string Message { get; set; }

        public TimeSpan Duration { get; set; }

        public ToastPosition Position { get; set; }
    }

    public class PromptResult
    {
        public PromptResult(bool ok, string value)
        {
            Ok = ok;
            Value = value;
        }

        public bool Ok { get; }

        public string Value { get; }
    }

    /// <summary>An open alert, confirm, action sheet or prompt; Answer closes it.</summary>
    public class PendingDialog
    {
        public string Kind;
        public string Title;
        public string Message;
        public string Placeholder;
        public string[] Choices;
        internal Action<string, string> Complete;

        public void Answer(string choice, string text = null)
        {
            if (UserDialogs.Remove(this))
            {
                Complete(choice, text);
            }
        }
    }

    public interface IUserDialogs
    {
        void ShowLoading(string title = null, MaskType? maskType = null);

        void HideLoading();

        void Toast(ToastConfig config);

        /// <summary>
        /// In this stub the cancelToken of every dialog is ignored, so a dialog stays queued until
        /// answered. The package closes its dialog when the token is cancelled.
        /// </summary>
        Task AlertAsync(string message, string title = null, string okText = null, CancellationToken? cancelToken = null);

        Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null, CancellationToken? cancelToken = null);

        Task<string> ActionSheetAsync(string title, string cancel, string destructive, CancellationToken? cancelToken = null, params string[] buttons);

        Task<PromptResult> PromptAsync(string message, string title = null, string okText = null, string cancelText = null, string placeholder = "", CancellationToken? cancelToken = null);
    }

    public class UserDialogs : IUserDialogs
    {
        static readonly List<PendingDialog> queue = new List<PendingDialog>();

        public static IUserDialogs Instance { get; set; } = new UserDialogs();

        /// <summary>The oldest unanswered dialog, or null.</summary>
        public static PendingDialog Pending
        {
            get
            {
                lock (queue)
                {
                    return queue.FirstOrDefault();
                }
            }
        }

        public static string Loading { get; private set; }

        public static List<string> Toasts { get; } = new List<string>();

        public static event Action Changed;

        internal static bool Remove(PendingDialog dialog)
        {
            bool removed;
            lock (queue)
            {
                removed = queue.Remove(dialog);
            }
            if (removed)
            {
                Changed?.Invoke();
            }
            return removed;
        }

        static Task<T> Open<T>(string kind, string title, string message, string placeholder, string[] choices, Func<string, string, T> result)
        {
            var tcs = new TaskCompletionSource<T>();
            var dialog = new PendingDialog
            {
                Kind = kind,
                Title = title,
                Message = message,
                Placeholder = placeholder,
                Choices = choices,
                Complete = (choice, text) => tcs.TrySetResult(result(choice, text))
            };
            lock (queue)
            {
                queue.Add(dialog);
            }
            Changed?.Invoke();
            return tcs.Task;
        }

        public void ShowLoading(string title = null, MaskType? maskType = null)
        {
            Loading = title ?? "";
            Changed?.Invoke();
        }

        public void HideLoading()
        {
            Loading = null;
            Changed?.Invoke();
        }

        /// <summary>
        /// Only the message is recorded here, and Duration and Position are ignored. The package
        /// shows the toast at Position for Duration.
        /// </summary>
        public void Toast(ToastConfig config)
        {
            lock (Toasts)
            {
                Toasts.Add(config.Message);
            }
            Changed?.Invoke();
        }

        public Task AlertAsync(string message, string title = null, string okText = null, CancellationToken? cancelToken = null) =>
            Open("alert", title, message, null, new[] { okText ?? "OK" }, (choice, text) => true);

        public Task<bool> ConfirmAsync(string message, string title = null, string okText = null, string cancelText = null, CancellationToken? cancelToken = null)
        {
            okText ??= "OK";
            return Open("confirm", title, message, null, new[] { okText, cancelText ?? "Cancel" }, (choice, text) => choice == okText);
        }

        public Task<string> ActionSheetAsync(string title, string cancel, string destructive, CancellationToken? cancelToken = null, params string[] buttons)
        {
            var choices = buttons.Append(destructive).Append(cancel).Where(c => c != null).ToArray();
            return Open("actionsheet", title, null, null, choices, (choice, text) => choice);
        }

        public Task<PromptResult> PromptAsync(string message, string title = null, string okText = null, string cancelText = null, string placeholder = "", CancellationToken? cancelToken = null)
        {
            okText ??= "OK";
            return Open("prompt", title, message, placeholder, new[] { okText, cancelText ?? "Cancel" }, (choice, text) => new PromptResult(choice == okText, text ?? ""));
        }
    }
}
