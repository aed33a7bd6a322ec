using System;
using System.Diagnostics;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Dorvetec.Driver.App.ViewModels;
using Dorvetec.Driver.App.ViewModels.ProfileTab;
using Dorvetec.Driver.App.ViewModels.ScanTab;
using Dorvetec.Driver.App.Models;
using Dorvetec.Driver.App.Services;
using Plugin.SimpleAudioPlayer;
using Dorvetec.Driver.App.Data;
using Dorvetec.Driver.App.Enums;

namespace Dorvetec.Driver.App.Views
{
    public partial class DebugView : ContentPage
    {
        public DebugView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Builds the page in code; bindings resolve against the inherited BindingContext. The
        /// location rows re-root their context on LastTrackedLocation, so their paths name its
        /// members, not the view model's.
        /// </summary>
        private void InitializeComponent()
        {
            var root = new StackLayout { Padding = new Thickness(16), Spacing = 8 };

            AddRow(root, "Version", nameof(DebugViewModel.Version));
            AddRow(root, "Build", nameof(DebugViewModel.Build));
            AddRow(root, "Environment", nameof(DebugViewModel.Environment));
            AddRow(root, "Last success", nameof(DebugViewModel.LastSuccess));
            AddRow(root, "Successful tracks", nameof(DebugViewModel.SuccessfulTracks));
            AddRow(root, "Last ping", nameof(DebugViewModel.LastPing));

            var failedSection = new StackLayout();
            failedSection.SetBinding(VisualElement.IsVisibleProperty, nameof(DebugViewModel.IsFailedVisible));
            AddRow(failedSection, "Last failure", nameof(DebugViewModel.LastFailure));
            AddRow(failedSection, "Failed tracks", nameof(DebugViewModel.FailedTracks));
            root.Children.Add(failedSection);

            var locationSection = new StackLayout();
            locationSection.SetBinding(BindableObject.BindingContextProperty, nameof(DebugViewModel.LastTrackedLocation));
            AddRow(locationSection, "Latitude", "Latitude");
            AddRow(locationSection, "Longitude", "Longitude");
            AddRow(locationSection, "Accuracy", "Accuracy");
            root.Children.Add(locationSection);

            root.Children.Add(CreateButton("Test crash", nameof(DebugViewModel.TestCrashCommand)));

            var uploadedLabel = new Label { Text = "Logs uploaded" };
            uploadedLabel.SetBinding(VisualElement.IsVisibleProperty, nameof(DebugViewModel.DidUploadLogs));
            root.Children.Add(uploadedLabel);

            root.Children.Add(CreateButton("Upload logs", nameof(DebugViewModel.UploadLogsCommand)));
            root.Children.Add(CreateButton("Restart service", nameof(DebugViewModel.RestartServiceCommand)));

            LocationLogView = new Editor
            {
                IsReadOnly = true,
                AutoSize = EditorAutoSizeOption.TextChanges
            };
            LocationLogView.SetBinding(Editor.TextProperty, nameof(DebugViewModel.LocationLog));
            LocationLogViewScroll = new ScrollView
            {
                HeightRequest = 300,
                Content = LocationLogView
            };
            root.Children.Add(LocationLogViewScroll);

            root.Children.Add(CreateButton("Clear log", nameof(DebugViewModel.ClearLogCommand)));

            GuidedScanningSwitch = new Switch();
            GuidedScanningSwitch.SetBinding(Switch.IsToggledProperty, nameof(DebugViewModel.GuidedScanning), BindingMode.OneWay);
            root.Children.Add(new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    new Label { Text = "Guided scanning", VerticalOptions = LayoutOptions.Center },
                    GuidedScanningSwitch
                }
            });

            GuidedScanningTooltip = new StackLayout
            {
                IsVisible = false,
                Children = { new Label { Text = "Guided scanning" } }
            };
            root.Children.Add(GuidedScanningTooltip);

            var scanModePicker = new Picker { Title = "Scan mode" };
            scanModePicker.SetBinding(Picker.ItemsSourceProperty, nameof(DebugViewModel.ScanModes));
            scanModePicker.SetBinding(Picker.SelectedIndexProperty, nameof(DebugViewModel.ScanMode), BindingMode.OneWay);
            root.Children.Add(scanModePicker);

            ScanModeTooltip = new StackLayout
            {
                IsVisible = false,
                Children = { new Label { Text = "Scan mode" } }
            };
            root.Children.Add(ScanModeTooltip);

            Content = new ScrollView { Content = root };
        }

        /// <summary>
        /// Adds a bold caption beside a label bound to path on the layout's inherited context.
        /// </summary>
        private static void AddRow(StackLayout layout, string caption, string path)
        {
            var value = new Label();
            value.SetBinding(Label.TextProperty, path);
            layout.Children.Add(new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    new Label { Text = caption, FontAttributes = FontAttributes.Bold },
                    value
                }
            });
        }

        /// <summary>
        /// Binds Command by path, so a missing property leaves the button inert.
        /// </summary>
        private static Button CreateButton(string text, string commandPath)
        {
            var button = new Button { Text = text };
            button.SetBinding(Button.CommandProperty, commandPath);
            return button;
        }
    }
}
