/*
 * Builds the route page in code: a title view, a summary bar, a recycling list of stops and the
 * route command buttons in a three-row grid. Two animated overlays and a pull-to-refresh waiting
 * view are stacked over that grid in one AbsoluteLayout. Every element takes its text, commands
 * and visibility from binding paths, so view-model flags such as IsRouteVisible, IsStartingRoute
 * and IsWaitingForRoute decide what is shown. Static helpers build the repeated pieces, and
 * Translate turns resource keys into bindings.
 */
using Dorvetec.Driver.App.Extensions;
using Dorvetec.Driver.App.Models;
using Dorvetec.Driver.App.Styling;
using Dorvetec.Driver.App.ViewModels.Route;
using System;
using Lottie.Forms;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorvetec.Driver.App.Views.Route
{
    public partial class RouteView : ContentPage
    {
        /// <summary>
        /// Shared background for both overlays, so the route grid stays faintly visible underneath.
        /// </summary>
        private static readonly Color OverlayColor = new Color(0, 0, 0, 0.8509804010391235);

        private ListView DeliveriesList;
        private Grid StartingRouteOverlay;
        private Grid LoadingRouteOverlay;

        /// <summary>
        /// The children of the final AbsoluteLayout draw in order, so the overlays and the waiting
        /// view cover the route grid whenever their flags make them visible.
        /// </summary>
        private void InitializeComponent()
        {
            Visual = VisualMarker.Material;
            SetBinding(TitleProperty, new Binding("Route.DisplayText", BindingMode.OneWay));

            var logo = new Image
            {
                Source = "logo.png",
                WidthRequest = 100,
                IsOpaque = true
            };
            var appMenuTap = new TapGestureRecognizer { NumberOfTapsRequired = 1 };
            appMenuTap.SetBinding(TapGestureRecognizer.CommandProperty, "AppMenuCommand");
            logo.GestureRecognizers.Add(appMenuTap);

            var titleLabel = new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
                TextColor = DynamicTheme.HeaderForegroundColor,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = Device.RuntimePlatform == Device.iOS ? LayoutOptions.EndAndExpand : default(LayoutOptions),
                Margin = Device.RuntimePlatform == Device.Android ? new Thickness(12, 0, 0, 0) : new Thickness(0)
            };
            titleLabel.SetBinding(Label.TextProperty, new Binding("Route.DisplayText", BindingMode.OneWay));

            var titleView = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = LayoutOptions.Center,
                Spacing = 10,
                Padding = Device.RuntimePlatform == Device.iOS ? new Thickness(12) : new Thickness(0),
                Children = { logo, titleLabel }
            };
            CompressedLayout.SetIsHeadless(titleView, true);
            NavigationPage.SetTitleView(this, titleView);

            var stopsLabel = CreateSummaryLabel("RouteView_Stop", "TotalStops");

            var parcelsLabel = CreateSummaryLabel("RouteView_Total_Parcels", "TotalPlannedParcels");
            parcelsLabel.SetBinding(VisualElement.IsVisibleProperty, "ShowTotalParcels");

            var lastDeliveryLabel = CreateSummaryLabel("RouteView_LastDeliveryEta", "LastDeliveryEta");

            var weightLabel = CreateSummaryLabel("RouteView_Total_Weight", "TotalWeight");
            weightLabel.SetBinding(VisualElement.IsVisibleProperty,
                new Binding("TotalWeight", converter: (IValueConverter)Application.Current.Resources["DoubleBooleanConverter"]));

            var routeSummary = new StackLayout
            {
                Padding = new Thickness(12),
                Orientation = StackOrientation.Horizontal,
                BackgroundColor = DynamicTheme.HeaderColorAccent,
                Children = { stopsLabel, parcelsLabel, lastDeliveryLabel, weightLabel }
            };
            Grid.SetRow(routeSummary, 0);
            routeSummary.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsRouteVisible", BindingMode.OneWay));

            DeliveriesList = new ListView(ListViewCachingStrategy.RecycleElement)
            {
                SeparatorVisibility = SeparatorVisibility.Default,
                IsPullToRefreshEnabled = true,
                HasUnevenRows = true,
                SelectionMode = ListViewSelectionMode.None,
                ItemTemplate = new DataTemplate(LoadStopTemplate)
            };
            Grid.SetRow(DeliveriesList, 1);
            DeliveriesList.SetBinding(ListView.ItemsSourceProperty, new Binding("Stops", BindingMode.OneWay));
            DeliveriesList.SetBinding(ListView.RefreshCommandProperty, "RefreshRoutesCommand");
            DeliveriesList.SetBinding(ListView.IsRefreshingProperty, "IsRefreshing");
            DeliveriesList.SetBinding(VisualElement.IsVisibleProperty, "IsRouteVisible");

            var backToLoadingButton = CreateCommandButton(15);
            Grid.SetColumn(backToLoadingButton, 0);
            backToLoadingButton.SetBinding(Button.TextProperty, Translate("RouteView_Back_To_Loading"));
            backToLoadingButton.SetBinding(Button.CommandProperty, "ContinueScanningCommand");

            var nextStateButton = CreateCommandButton(15);
            Grid.SetColumn(nextStateButton, 1);
            nextStateButton.SetBinding(Button.TextProperty, "Route.NextCommandText");
            nextStateButton.SetBinding(Button.CommandProperty, "RouteToNextStateCommand");

            var scanningCommands = new Grid
            {
                ColumnSpacing = 1,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Star },
                    new ColumnDefinition { Width = GridLength.Star }
                },
                Children = { backToLoadingButton, nextStateButton }
            };
            scanningCommands.SetBinding(VisualElement.IsVisibleProperty,
                new Binding("ShowLoadRouteButtonOnly", BindingMode.OneWay, (IValueConverter)Application.Current.Resources["InvertBooleanConverter"]));

            var loadRouteButton = CreateCommandButton(Device.GetNamedSize(NamedSize.Title, typeof(Button)));
            loadRouteButton.SetBinding(Button.TextProperty, "Route.NextCommandText");
            loadRouteButton.SetBinding(Button.CommandProperty, "RouteToNextStateCommand");

            var loadRouteCommand = new Grid
            {
                Children = { loadRouteButton }
            };
            loadRouteCommand.SetBinding(VisualElement.IsVisibleProperty, new Binding("ShowLoadRouteButtonOnly", BindingMode.OneWay));

            var routeCommands = new Grid
            {
                Children = { scanningCommands, loadRouteCommand }
            };
            Grid.SetRow(routeCommands, 2);
            routeCommands.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsCommandEnabled", BindingMode.OneWay));

            var routeGrid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Star },
                    new RowDefinition { Height = GridLength.Auto }
                },
                Children = { routeSummary, DeliveriesList, routeCommands }
            };
            AbsoluteLayout.SetLayoutBounds(routeGrid, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(routeGrid, AbsoluteLayoutFlags.All);

            StartingRouteOverlay = CreateOverlay("1347-icon-delivery.json", "RouteView_RouteStarting", "IsStartingRoute");
            LoadingRouteOverlay = CreateOverlay("3321-shipment.json", "RouteView_RouteLoading", "IsLoadingRoute");

            var waitingAnimation = CreateAnimation("10630-loading-animation.json");

            var waitingLabel = new Label
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Title, typeof(Label))
            };
            waitingLabel.SetBinding(Label.TextProperty, Translate("RouteView_RouteWaiting"));

            var pullToRefreshLabel = new Label
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Subtitle, typeof(Label))
            };
            pullToRefreshLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsRefreshEnabled", BindingMode.OneWay));
            pullToRefreshLabel.SetBinding(Label.TextProperty, Translate("RouteView_PullToReefresh"));

            var waitingView = new RefreshView
            {
                Content = new ScrollView
                {
                    Content = new StackLayout
                    {
                        Children = { waitingAnimation, waitingLabel, pullToRefreshLabel }
                    }
                }
            };
            waitingView.SetBinding(RefreshView.CommandProperty, "RefreshRoutesCommand");
            AbsoluteLayout.SetLayoutBounds(waitingView, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(waitingView, AbsoluteLayoutFlags.All);
            waitingView.SetBinding(RefreshView.IsRefreshingProperty, "IsRefreshing");
            waitingView.SetBinding(VisualElement.IsVisibleProperty, "IsWaitingForRoute");

            Content = new AbsoluteLayout
            {
                VerticalOptions = LayoutOptions.FillAndExpand,
                Children = { routeGrid, StartingRouteOverlay, LoadingRouteOverlay, waitingView }
            };
        }

        private static BindingBase Translate(string text, string stringFormat = null)
        {
            // Builds the localized text as a binding, not as a fixed string.
            var extension = new TranslateExtension { Text = text };
            if (stringFormat != null)
            {
                // Applied only when asked for; for example, CreateSummaryLabel passes "{0}:" so a
                // caption gains a trailing colon.
                extension.StringFormat = stringFormat;
            }

            return extension.ProvideValue(null);
        }

        /// <summary>
        /// One stop row: the consumer, the address (or the service point's), the delivery window,
        /// the ETA and the status.
        /// </summary>
        private static ViewCell LoadStopTemplate()
        {
            var layout = new StackLayout { Padding = new Thickness(12, 6), Spacing = 2 };
            // Six labels in this fixed order, each bound to one path on the stop item; both
            // address paths get a row.
            foreach (var path in new[] { "PickupDelivery.ConsumerDetails.Name", "PickupDelivery.DeliveryAddressString", "ServicePoint.AddressString", "DeliveryWindow", "EtaHour", "Status" })
            {
                var label = new Label();
                label.SetBinding(Label.TextProperty, path);
                layout.Children.Add(label);
            }
            return new ViewCell { View = layout };
        }

        /// <summary>
        /// Builds one summary entry as "caption: value". For example, "RouteView_Stop" with
        /// TotalStops at 12 shows the translated caption, a colon, a space and a bold 12.
        /// </summary>
        private static Label CreateSummaryLabel(string captionKey, string valuePath)
        {
            var captionSpan = new Span();
            captionSpan.SetBinding(Span.TextProperty, Translate(captionKey, "{0}:"));

            var valueSpan = new Span { FontAttributes = FontAttributes.Bold };
            valueSpan.SetBinding(Span.TextProperty, valuePath);

            return new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Label)),
                TextColor = DynamicTheme.HeaderForegroundColor,
                FormattedText = new FormattedString
                {
                    Spans = { captionSpan, new Span { Text = " " }, valueSpan }
                }
            };
        }

        private static Button CreateCommandButton(double fontSize)
        {
            // The fixed 60 height and square corners let side-by-side buttons meet with only the
            // grid's 1-unit column gap between them.
            return new Button
            {
                CornerRadius = 0,
                HeightRequest = 60,
                VerticalOptions = LayoutOptions.EndAndExpand,
                BackgroundColor = DynamicTheme.AccentColor,
                FontSize = fontSize,
                FontAttributes = FontAttributes.Bold
            };
        }

        private static AnimationView CreateAnimation(string animation)
        {
            // The animation loops and starts on its own, so showing it is enough to run it.
            return new AnimationView
            {
                Animation = animation,
                Loop = true,
                AutoPlay = true,
                HeightRequest = 200,
                WidthRequest = 200,
                BackgroundColor = Color.Transparent
            };
        }

        private static Grid CreateOverlay(string animation, string textKey, string visiblePath)
        {
            var label = new Label
            {
                TextColor = Color.White,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                FontSize = Device.GetNamedSize(NamedSize.Title, typeof(Label))
            };
            // Puts the text in the second row below the animation, which stays in row 0.
            Grid.SetRow(label, 1);
            label.SetBinding(Label.TextProperty, Translate(textKey));

            var overlay = new Grid
            {
                BackgroundColor = OverlayColor,
                Padding = new Thickness(100),
                VerticalOptions = LayoutOptions.FillAndExpand,
                RowDefinitions = { new RowDefinition(), new RowDefinition() },
                Children = { CreateAnimation(animation), label }
            };
            // Proportional bounds make the overlay cover the whole page at any size.
            AbsoluteLayout.SetLayoutBounds(overlay, new Rectangle(0, 0, 1, 1));
            AbsoluteLayout.SetLayoutFlags(overlay, AbsoluteLayoutFlags.All);
            overlay.SetBinding(VisualElement.IsVisibleProperty, visiblePath);

            return overlay;
        }
    }
}
