/*
 * Lets the driver edit incoming and outgoing counts per tracked-item type for
 * StopService.CurrentStop. Init builds one row per type. The update methods change one row and
 * re-raise the collection's change notice. SaveAndPopAsync writes the rows back onto the stop,
 * raises the static TrackedItemsSaved event and closes the modal. The stop must be set before Init
 * is called.
 */
using System.Threading.Tasks;
using MvvmHelpers;
using System.Linq;
using Dorvetec.Driver.App.Models;
using Dorvetec.Driver.App.Resx;
using Dorvetec.Driver.App.Services;
using Dorvetec.Driver.App.Services.Settings;
using Dorvetec.Driver.App.Services.UI;
using System;

namespace Dorvetec.Driver.App.ViewModels.Delivery
{
    public class TrackedItemsViewModel : ViewModelBase
    {
        private readonly StopService _stopService;
        private readonly DialogService _dialogService;
        ObservableRangeCollection<TrackedItem> trackedItems;
        public ObservableRangeCollection<TrackedItem> TrackedItems
        {
            get => trackedItems;
            set
            {
                if (object.Equals(TrackedItems, value))
                    return;

                trackedItems = value;

                OnPropertyChanged(nameof(TrackedItems));
            }
        }
        public TrackedItemsViewModel(StopService stopService, SettingsHelper settingsHelper, DialogService dialogService, UserStore userStore) : base(userStore, settingsHelper, dialogService)
        {
            _stopService = stopService;
            _dialogService = dialogService;
        }

        /// <summary>
        /// Leaves the services null, so Init and saving need the other constructor.
        /// </summary>
        public TrackedItemsViewModel()
        {

        }

        internal void Init()
        {
            // The types come from SettingsHelper for this stop. Counts are copied from the stop's
            // existing items of the same type, or 0 when the type or the list is missing. For
            // example, types crate and pallet with a saved crate entry of 3 in and 1 out give
            // crate 3/1 and pallet 0/0.
            TrackedItems = new ObservableRangeCollection<TrackedItem>(SettingsHelper.TrackedItems(_stopService.CurrentStop).Select(type => new TrackedItem
            {
                Type = type,
                IncomingCount = _stopService.CurrentStop.PickupDelivery.TrackedItems?.FirstOrDefault(x => x.Type == type)?.IncomingCount ?? 0,
                OutgoingCount = _stopService.CurrentStop.PickupDelivery.TrackedItems?.FirstOrDefault(x => x.Type == type)?.OutgoingCount ?? 0
            }));
        }

        internal void UpdateIncoming(string type, int value)
        {
            // The type must be one of the rows built by Init, because FirstOrDefault returns null
            // otherwise and the assignment throws.
            TrackedItems.FirstOrDefault(x => x.Type == type).IncomingCount = value;
            NotifyPropertiesUpdated();
        }

        internal void UpdateOutgoing(string type, int value)
        {
            TrackedItems.FirstOrDefault(x => x.Type == type).OutgoingCount = value;
            NotifyPropertiesUpdated();
        }

        internal async Task SaveAndPopAsync()
        {
            // The counts are nullable. The alert only informs the driver, and saving and closing
            // still go ahead after it.
            if (!TrackedItems.All(x => x.IncomingCount.HasValue && x.OutgoingCount.HasValue))
            {
                await _dialogService.ShowAlertAsync(AppTranslations.TrackedItemsView_Alert);
            }
            _stopService.CurrentStop.PickupDelivery.TrackedItems = TrackedItems.ToList();

            // This event is static and raised with a null sender, so subscribers cannot tell which
            // instance saved.
            TrackedItemsSaved?.Invoke(null, null);

            await PopModalAsync();
        }

        public static event EventHandler TrackedItemsSaved;

        private void NotifyPropertiesUpdated()
        {
            OnPropertyChanged(nameof(TrackedItems));
        }
    }
}
