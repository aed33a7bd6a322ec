/*
 * Shows the chat messages of a stop, polls the route API for new ones every 20 seconds while
 * bound, and marks all messages read before navigating back. Bind stores the stop, loads an
 * initial set and starts a timer whose ticks run RefreshAsync on the main thread; UnBind or a
 * later Bind makes that timer stop at its next tick. SetMessages serves both the first load and
 * every refresh: it appends only messages with unseen ids, labels each by sender and raises
 * ChatMessagesUpdated. The stop comes from Bind, while the route id is read from StopService on
 * each call.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using AsyncAwaitBestPractices.MVVM;
using Microsoft.AppCenter.Crashes;
using MvvmHelpers;
using Xamarin.Forms;
using Dorvetec.Driver.App.Models;
using Dorvetec.Driver.App.Interfaces;
using Dorvetec.Driver.App.Services;
using Dorvetec.Driver.App.Services.UI;

namespace Dorvetec.Driver.App.ViewModels.Delivery
{
    public class StopMessagesViewModel : ViewModelBase
    {
        private readonly StopService _stopService;
        private readonly IRouteApi _routeApi;
        private readonly DialogService _dialogService;

        public event EventHandler ChatMessagesUpdated;

        private ObservableRangeCollection<StopMessage> chatMessages = new ObservableRangeCollection<StopMessage>();
        public ObservableRangeCollection<StopMessage> ChatMessages
        {
            get => chatMessages;
            set
            {
                if (Equals(ChatMessages, value)) return;
                chatMessages = value;
                OnPropertyChanged(nameof(ChatMessages));
            }
        }

        private bool isRefreshing;
        public bool IsRefreshing
        {
            get => isRefreshing;
            set
            {
                if (isRefreshing == value) return;
                isRefreshing = value;
                OnPropertyChanged(nameof(IsRefreshing));
            }
        }

        public IAsyncCommand ReadMessagesCommand { get; }
        public IAsyncCommand RefreshMessagesCommand { get; }

        /// <summary>
        /// Set by Bind and used by every refresh and by read-all, so both need Bind to have run
        /// first.
        /// </summary>
        private Stop _stop;
        /// <summary>
        /// Shared by every timer; UnBind clears it and Bind sets it again.
        /// </summary>
        private bool IsAutoRefreshOn;
        /// <summary>
        /// Counts Bind calls. Each timer captures the count when it starts and keeps running only
        /// while its count is still the latest.
        /// </summary>
        private int _bindings;

        public StopMessagesViewModel(StopService stopService, IRouteApi routeApi, DialogService dialogService)
        {
            _stopService = stopService;
            _routeApi = routeApi;
            _dialogService = dialogService;

            ReadMessagesCommand = new AsyncCommand(ReadAllAsync);
            RefreshMessagesCommand = new AsyncCommand(RefreshAsync);
        }

        public StopMessagesViewModel()
        {
        }

        /// <summary>
        /// Emptying the list makes the next SetMessages treat every incoming id as new.
        /// </summary>
        public void Clear()
        {
            ChatMessages.Clear();
        }

        /// <summary>
        /// Each call starts a new timer; the timer of an earlier call stops at its next tick.
        /// </summary>
        public void Bind(IEnumerable<StopMessage> messages, Stop stop)
        {
            _logger.Trace("Starting polling for new messages");
            _stop = stop;
            SetMessages(messages, stop);
            IsAutoRefreshOn = true;
            // Example: a second Bind raises _bindings from 1 to 2, so the first timer, which holds
            // 1, returns false at its next tick.
            var binding = ++_bindings;
            Device.StartTimer(TimeSpan.FromSeconds(20), () =>
            {
                try
                {
                    if (IsAutoRefreshOn && binding == _bindings)
                    {
                        // A tick that finds a refresh still running skips this round instead of
                        // starting a second fetch.
                        if (!IsRefreshing)
                        {
                            _logger.Info("Polling for new messages.");
                            // The refresh is fire-and-forget on the main thread; its errors are
                            // caught inside RefreshAsync, not by the try around it.
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await RefreshAsync();
                            });
                        }

                        // The flag was just checked and is true here, so the timer keeps firing
                        // every 20 seconds.
                        return IsAutoRefreshOn;
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn(ex, "handled exception occured while polling for routechanges");
                }

                // Returning false stops the timer after UnBind, after a later Bind and after an
                // exception.
                return false;
            });
        }

        public void UnBind()
        {
            _logger.Trace("Stop polling for messages");
            // The timer is not cancelled here. It ends at its next tick, up to 20 seconds later,
            // without starting a refresh.
            IsAutoRefreshOn = false;
        }

        public void SetMessages(IEnumerable<StopMessage> messages, Stop stop)
        {
            _logger.Trace("Begin set messages");
            // A null or empty list changes nothing and raises no event. Any non-empty list raises
            // ChatMessagesUpdated, even when all of its ids are already shown.
            if (messages != null && messages.Any())
            {
                // OrderBy buffers the filtered messages before the loop adds any, so the id check
                // sees ChatMessages as it stood before this call and the list is not changed while
                // being enumerated. With ids 1 and 2 shown and 2, 3 and 4 arriving, 3 and 4 are
                // appended in CreatedAt order, and messages already shown are not updated.
                var newMessages = messages.Where(x => !ChatMessages.Any(y => y.Id == x.Id)).OrderBy(x => x.CreatedAt);

                foreach (var message in newMessages)
                {
                    // A sender equal to the consumer's name, ignoring case, is labelled "Kund";
                    // every other sender is labelled "Kundtjänst".
                    if (message.Sender.Equals(stop.PickupDelivery.ConsumerDetails.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        message.SenderType = "Kund";
                    }
                    else
                    {
                        message.SenderType = "Kundtjänst";
                    }

                    ChatMessages.Add(message);
                }

                _logger.Info("Invoking {ChatMessagesUpdated} event", nameof(ChatMessagesUpdated));
                ChatMessagesUpdated?.Invoke(this, null);
            }

            _logger.Trace("End set messages");
        }

        private async Task RefreshAsync()
        {
            _logger.Trace("Beging refreshing messages.");
            // IsRefreshing stays true for the whole fetch so that timer ticks skip overlapping
            // polls, and finally resets it even when the call fails.
            IsRefreshing = true;
            try
            {
                _logger.Info("Fetching messages for delivery {id}", _stop.Id);
                // Resumes on the UI thread, where the bound ChatMessages may be changed.
                var result = await _routeApi.GetStopMessagesAsync(_stopService.CurrentRoute.Id, _stop.Id);
                _logger.Info("Fetched messages successfully.");
                SetMessages(result, _stop);
            }
            catch (Exception ex)
            {
                // Failures are logged and reported but not rethrown, so a failed poll leaves the
                // list as it was and the next tick tries again.
                _logger.Warn(ex, "Failed fetching messages.");
                Crashes.TrackError(ex);
            }
            finally
            {
                IsRefreshing = false;
            }

            _logger.Trace("End refreshing messages.");
        }

        private async Task ReadAllAsync()
        {
            _logger.Trace("Begin read all messages");
            try
            {
                TrackEvent("Tapped Read All Messages");

                // The API is called only when some shown message is unread; the local HasBeenRead
                // values are not changed here.
                if (ChatMessages.Any(x => !x.HasBeenRead))
                {
                    _dialogService.ShowLoading();
                    _logger.Info("PUT all messages as read");
                    await _routeApi.ReadAllMessagesAsync(_stopService.CurrentRoute.Id, _stop.Id);
                    _logger.Info("All messages read successfully");
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, "Handled unknown exception");
                Crashes.TrackError(ex);
            }
            finally
            {
                // finally hides the loading dialog and navigates back every time, whether the call
                // succeeded, failed or was skipped.
                _dialogService.HideLoading();
                await PopAsync();
            }

            _logger.Trace("End Read all messages");
        }
    }
}
