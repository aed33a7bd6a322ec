/*
 * Builds, in code, the stop-details section of the stop page as one vertical stack of labels,
 * editors, an entry and a message button. No values are set directly; every control is bound by
 * path to the inherited binding context, which is expected to expose StopViewModel's members,
 * including the nested Stop.PickupDelivery object. Optional parts follow boolean view-model flags:
 * late and early notices, consumer info, messages, and the delivery or pickup comment. Tap
 * handlers are attached through CreateTap.
 */
using System.Timers;
using Dorvetec.Driver.App.Constants;
using Dorvetec.Driver.App.Models;
using Dorvetec.Driver.App.ViewModels;
using Dorvetec.Driver.App.ViewModels.Delivery;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorvetec.Driver.App.Views.Delivery
{
    public partial class StopView : ContentPage
    {
        /// <summary>
        /// Each call builds a fresh control tree, and nothing here sets a BindingContext, so the
        /// bindings resolve only after the caller places the result under a context that has these
        /// paths.
        /// </summary>
        private View CreateStopDetailsLayout()
        {
            var layout = new StackLayout();

            var serviceCodeLabel = new Label();
            // The nameof only supplies the first segment, so this path resolves to
            // "Stop.PickupDelivery.ServiceCode". Renaming Stop would update this binding, but not
            // the plain string paths used below.
            serviceCodeLabel.SetBinding(Label.TextProperty, nameof(StopViewModel.Stop) + ".PickupDelivery.ServiceCode");
            layout.Children.Add(serviceCodeLabel);

            var deliveryWindowLabel = new Label();
            deliveryWindowLabel.SetBinding(Label.TextProperty, "Stop.DeliveryWindow");
            layout.Children.Add(deliveryWindowLabel);

            var originalEtaLabel = new Label();
            originalEtaLabel.SetBinding(Label.TextProperty, "Stop.OriginalEtaHour");
            layout.Children.Add(originalEtaLabel);

            var etaLabel = new Label();
            etaLabel.SetBinding(Label.TextProperty, "Stop.EtaHour");
            layout.Children.Add(etaLabel);

            var minutesLateLabel = new Label();
            minutesLateLabel.SetBinding(IsVisibleProperty, "Stop.IsLate");
            minutesLateLabel.SetBinding(Label.TextProperty, "Stop.MinutesLate");
            layout.Children.Add(minutesLateLabel);

            var withinTimeWindowStartLabel = new Label();
            withinTimeWindowStartLabel.SetBinding(IsVisibleProperty, "Stop.IsWithinTimeWindowStart");
            layout.Children.Add(withinTimeWindowStartLabel);

            var minutesEarlyLabel = new Label();
            minutesEarlyLabel.SetBinding(IsVisibleProperty, "Stop.IsEarly");
            minutesEarlyLabel.SetBinding(Label.TextProperty, "Stop.MinutesEarly");
            layout.Children.Add(minutesEarlyLabel);

            var infoLayout = new StackLayout();
            // Hiding this container hides both consumer labels whenever HasInfo is false, even if
            // their own Has… flags are true.
            infoLayout.SetBinding(IsVisibleProperty, nameof(StopViewModel.HasInfo));
            layout.Children.Add(infoLayout);

            var deliveryOptionLabel = new Label();
            deliveryOptionLabel.SetBinding(IsVisibleProperty, nameof(StopViewModel.HasConsumerDeliveryOption));
            deliveryOptionLabel.SetBinding(Label.TextProperty, nameof(StopViewModel.ConsumerDeliveryOption));
            infoLayout.Children.Add(deliveryOptionLabel);

            var consumerCommentLabel = new Label();
            consumerCommentLabel.SetBinding(IsVisibleProperty, nameof(StopViewModel.HasConsumerComment));
            consumerCommentLabel.SetBinding(Label.TextProperty, nameof(StopViewModel.ConsumerInformationText));
            infoLayout.Children.Add(consumerCommentLabel);
            // Tapping the consumer text calls ConsumerInfo_Tapped.
            consumerCommentLabel.GestureRecognizers.Add(CreateTap(ConsumerInfo_Tapped));

            var haulierCommentLabel = new Label();
            haulierCommentLabel.SetBinding(Label.TextProperty, "Stop.PickupDelivery.HaulierComment");
            haulierCommentLabel.GestureRecognizers.Add(CreateTap(HaulierComment_Tapped));
            layout.Children.Add(haulierCommentLabel);

            // This editor and the label above share one path. Editor text binds two-way by
            // default, so typed text is written to HaulierComment and then shows in the label.
            var haulierCommentEditor = new Editor();
            haulierCommentEditor.SetBinding(Editor.TextProperty, "Stop.PickupDelivery.HaulierComment");
            layout.Children.Add(haulierCommentEditor);

            var extraInfoLabel = new Label();
            extraInfoLabel.SetBinding(Label.TextProperty, "Stop.PickupDelivery.ExtraInfo");
            extraInfoLabel.GestureRecognizers.Add(CreateTap(ExtraInfo_Tapped));
            layout.Children.Add(extraInfoLabel);

            // Uses the same label-plus-editor pairing on ExtraInfo as the haulier comment.
            var extraInfoEditor = new Editor();
            extraInfoEditor.SetBinding(Editor.TextProperty, "Stop.PickupDelivery.ExtraInfo");
            layout.Children.Add(extraInfoEditor);

            var weightLabel = new Label();
            weightLabel.SetBinding(Label.TextProperty, "Stop.PickupDelivery.Weight");
            layout.Children.Add(weightLabel);

            // The numeric keyboard only changes which keyboard is offered, and the entry writes
            // back to the same Weight path the label reads.
            var weightEntry = new Entry { Keyboard = Keyboard.Numeric };
            weightEntry.SetBinding(Entry.TextProperty, "Stop.PickupDelivery.Weight");
            layout.Children.Add(weightEntry);

            var messagesButton = new Button();
            // The text binding path is whatever string Translate returns, resolved against the
            // binding context like the other paths.
            messagesButton.SetBinding(Button.TextProperty, Translate("DeliveryView_Messages"));
            messagesButton.SetBinding(Button.CommandProperty, nameof(StopViewModel.OpenMessagesCommand));
            messagesButton.SetBinding(IsVisibleProperty, nameof(StopViewModel.HasMessages));
            layout.Children.Add(messagesButton);

            var messagesIndicator = new Frame();
            messagesIndicator.SetBinding(IsVisibleProperty, nameof(StopViewModel.HasMessages));
            layout.Children.Add(messagesIndicator);

            var unreadCountLabel = new Label();
            unreadCountLabel.SetBinding(IsVisibleProperty, nameof(StopViewModel.HasMessages));
            unreadCountLabel.SetBinding(Label.TextProperty, nameof(StopViewModel.UnreadMessageCount));
            // The unread count sits inside the frame, so it shows only while both the frame and
            // the label have HasMessages true.
            messagesIndicator.Content = unreadCountLabel;

            var deliveryCommentEditor = new Editor();
            // DeliveringStop and LoadingStop each control one comment editor, which writes to
            // ProofOfDelivery or ProofOfPickup. If both flags are false, neither editor shows; if
            // both are true, both show.
            deliveryCommentEditor.SetBinding(IsVisibleProperty, nameof(StopViewModel.DeliveringStop));
            deliveryCommentEditor.SetBinding(Editor.TextProperty, "Stop.PickupDelivery.ProofOfDelivery.Comment");
            layout.Children.Add(deliveryCommentEditor);

            var pickupCommentEditor = new Editor();
            pickupCommentEditor.SetBinding(IsVisibleProperty, nameof(StopViewModel.LoadingStop));
            pickupCommentEditor.SetBinding(Editor.TextProperty, "Stop.PickupDelivery.ProofOfPickup.Comment");
            layout.Children.Add(pickupCommentEditor);

            // Only this outer stack is returned; the info container and message frame are nested
            // inside it.
            return layout;
        }
    }
}
