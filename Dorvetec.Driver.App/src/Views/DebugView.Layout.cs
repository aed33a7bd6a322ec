/*
 * Builds the debug page's controls in code: a scrolling column of status labels (version, build,
 * environment and location tracking results), buttons for test crash, log upload, service restart
 * and clearing the log, a read-only location log, and an options grid for guided scanning and scan
 * mode. Nearly all text comes from bindings, either translated captions through Translate or
 * view-model values by path through BoundSpan. The page therefore needs a binding context that
 * exposes those paths and commands.
 */
using System;
using System.Threading.Tasks;
using Dorvetec.Driver.App.Components;
using Dorvetec.Driver.App.Enums;
using Dorvetec.Driver.App.Extensions;
using Dorvetec.Driver.App.Styling;
using Dorvetec.Driver.App.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorvetec.Driver.App.Views
{
    public partial class DebugView : ContentPage
    {
        /// <summary>
        /// Kept as fields so other members of this class can reach these controls after the tree is
        /// built.
        /// </summary>
        private ScrollView LocationLogViewScroll;
        private Editor LocationLogView;
        private StackLayout GuidedScanningTooltip;
        private Switch GuidedScanningSwitch;
        private StackLayout ScanModeTooltip;

        private void InitializeComponent()
        {
            Visual = VisualMarker.Material;
            Title = "Debug";

            var layout = new StackLayout { Padding = new Thickness(24) };

            layout.Children.Add(new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FormattedText = new FormattedString
                {
                    Spans =
                    {
                        TranslatedSpan("DebugView_Version", "{0}:"),
                        BoundSpan("Version"),
                        TranslatedSpan("DebugView_Build", " {0}:"),
                        BoundSpan("Build"),
                        TranslatedSpan("DebugView_Environment", " {0}:"),
                        BoundSpan("Environment")
                    }
                }
            });

            layout.Children.Add(new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FormattedText = new FormattedString
                {
                    Spans =
                    {
                        TranslatedSpan("DebugView_LatestPositionPush", "{0}:"),
                        BoundSpan("LastSuccess"),
                        new Span { FontAttributes = FontAttributes.Bold, Text = " ( " },
                        BoundSpan("SuccessfulTracks"),
                        new Span { FontAttributes = FontAttributes.Bold, Text = " ) " }
                    }
                }
            });

            layout.Children.Add(new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FormattedText = new FormattedString
                {
                    Spans =
                    {
                        TranslatedSpan("DebugView_LatestPositionReceived", "{0}:"),
                        BoundSpan("LastPing")
                    }
                }
            });

            var failureLabel = new Label { FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)) };
            failureLabel.SetBinding(VisualElement.IsVisibleProperty, "IsFailedVisible");
            failureLabel.FormattedText = new FormattedString
            {
                Spans =
                {
                    TranslatedSpan("DebugView_LatestPositionFail", "{0}:"),
                    BoundSpan("LastFailure"),
                    new Span { FontAttributes = FontAttributes.Bold, Text = " ( " },
                    BoundSpan("FailedTracks"),
                    new Span { FontAttributes = FontAttributes.Bold, Text = " ) " }
                }
            };
            layout.Children.Add(failureLabel);

            layout.Children.Add(new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FormattedText = new FormattedString
                {
                    Spans =
                    {
                        TranslatedSpan("DebugView_Coordinates", "{0}:"),
                        BoundSpan("LastTrackedLocation.Latitude"),
                        new Span { FontAttributes = FontAttributes.Bold, Text = " - " },
                        BoundSpan("LastTrackedLocation.Longitude")
                    }
                }
            });

            layout.Children.Add(new Label
            {
                FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
                FormattedText = new FormattedString
                {
                    Spans =
                    {
                        TranslatedSpan("DebugView_ErrorMargin", "{0}:"),
                        BoundSpan("LastTrackedLocation.Accuracy", (IValueConverter)Application.Current.Resources["DecimalConverter"], "0"),
                        TranslatedSpan("DebugView_Meters", " {0}", false)
                    }
                }
            });

            var testCrashButton = new Button { BackgroundColor = DynamicTheme.AccentColor };
            testCrashButton.SetBinding(Button.TextProperty, Translate("DebugView_TestCrash"));
            testCrashButton.SetBinding(Button.CommandProperty, "TestCrashCommand");
            layout.Children.Add(testCrashButton);

            var uploadLogsButton = new Button();
            uploadLogsButton.SetBinding(VisualElement.IsEnabledProperty,
                new Binding("DidUploadLogs", converter: (IValueConverter)Application.Current.Resources["InvertBooleanConverter"]));
            uploadLogsButton.BackgroundColor = DynamicTheme.AccentColor;
            uploadLogsButton.Text = "Upload logs";
            uploadLogsButton.SetBinding(Button.CommandProperty, "UploadLogsCommand");
            layout.Children.Add(uploadLogsButton);

            var restartServiceButton = new Button { BackgroundColor = DynamicTheme.AccentColor };
            restartServiceButton.SetBinding(Button.TextProperty, Translate("DebugView_BackgroundServiceReboot"));
            restartServiceButton.SetBinding(Button.CommandProperty, "RestartServiceCommand");
            layout.Children.Add(restartServiceButton);

            var logGrid = new Grid
            {
                HeightRequest = 300,
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Star },
                    new RowDefinition { Height = GridLength.Auto }
                }
            };

            LocationLogViewScroll = new ScrollView { HeightRequest = 100 };
            LocationLogView = new Editor { IsReadOnly = true };
            LocationLogView.SetBinding(Editor.TextProperty, "LocationLog");
            LocationLogView.FontSize = Device.GetNamedSize(NamedSize.Caption, typeof(Editor));
            LocationLogViewScroll.Content = LocationLogView;
            logGrid.Children.Add(LocationLogViewScroll);

            var clearLogButton = new Button();
            Grid.SetRow(clearLogButton, 1);
            clearLogButton.BackgroundColor = DynamicTheme.AccentColor;
            clearLogButton.SetBinding(Button.TextProperty, Translate("DebugView_ClearLog"));
            clearLogButton.SetBinding(Button.CommandProperty, "ClearLogCommand");
            logGrid.Children.Add(clearLogButton);
            layout.Children.Add(logGrid);

            layout.Children.Add(new Label
            {
                Text = "Options",
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Margin = new Thickness(0, 20, 0, 0),
                FontSize = 20,
                FontAttributes = FontAttributes.Bold
            });

            var optionsGrid = new Grid
            {
                RowDefinitions =
                {
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto },
                    new RowDefinition { Height = GridLength.Auto }
                },
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = GridLength.Auto },
                    new ColumnDefinition()
                }
            };

            GuidedScanningTooltip = CreateOptionHeader("DebugView_Guided_Scanning", "DebugView_GuidedScanning_Option_Tooltip", 0, null);
            optionsGrid.Children.Add(GuidedScanningTooltip);

            GuidedScanningSwitch = new Switch();
            Grid.SetRow(GuidedScanningSwitch, 0);
            Grid.SetColumn(GuidedScanningSwitch, 1);
            GuidedScanningSwitch.SetBinding(Switch.IsToggledProperty, "GuidedScanning");
            GuidedScanningSwitch.Toggled += GuidedScanningSwitch_Toggled;
            optionsGrid.Children.Add(GuidedScanningSwitch);

            optionsGrid.Children.Add(CreateSeparator(1));

            ScanModeTooltip = CreateOptionHeader("DebugView_ScanMode", "DebugView_ScanMode_Option_Tooltip", 2, LayoutOptions.Center);
            optionsGrid.Children.Add(ScanModeTooltip);

            var scanModePicker = new Picker
            {
                VerticalOptions = LayoutOptions.StartAndExpand,
                HeightRequest = 45,
                FontSize = Device.GetNamedSize(NamedSize.Small, typeof(Picker))
            };
            Grid.SetRow(scanModePicker, 2);
            Grid.SetColumn(scanModePicker, 1);
            scanModePicker.VerticalTextAlignment = TextAlignment.Start;
            scanModePicker.HorizontalTextAlignment = TextAlignment.End;
            scanModePicker.SetBinding(Picker.ItemsSourceProperty, "ScanModes");
            scanModePicker.SelectedIndexChanged += Picker_OnSelectedIndexChanged;
            scanModePicker.SetBinding(Picker.SelectedIndexProperty, "ScanMode");
            optionsGrid.Children.Add(scanModePicker);

            optionsGrid.Children.Add(CreateSeparator(3));
            layout.Children.Add(optionsGrid);

            Content = new ScrollView { Content = layout };
        }

        /// <summary>
        /// Wraps a TranslateExtension so code can bind to a localized string; the format, such as
        /// "{0}:", is set only when one is given.
        /// </summary>
        private static BindingBase Translate(string key, string stringFormat = null)
        {
            var extension = new TranslateExtension { Text = key };
            if (stringFormat != null)
            {
                extension.StringFormat = stringFormat;
            }
            return extension.ProvideValue(null);
        }

        private static Span TranslatedSpan(string key, string stringFormat, bool bold = true)
        {
            var span = new Span();
            // Captions are bold by default; the meters suffix passes false so it stays plain next
            // to its value.
            if (bold)
            {
                span.FontAttributes = FontAttributes.Bold;
            }
            span.SetBinding(Span.TextProperty, Translate(key, stringFormat));
            return span;
        }

        private static Span BoundSpan(string path, IValueConverter converter = null, object converterParameter = null)
        {
            var span = new Span();
            // Converter and parameter are optional; the error-margin span passes DecimalConverter
            // with "0".
            span.SetBinding(Span.TextProperty, new Binding(path, converter: converter, converterParameter: converterParameter));
            return span;
        }

        private static StackLayout CreateOptionHeader(string textKey, string tooltipKey, int row, LayoutOptions? verticalOptions)
        {
            var header = new StackLayout
            {
                Spacing = 4,
                Padding = new Thickness(0),
                Orientation = StackOrientation.Horizontal
            };
            // Null keeps the default vertical placement; the scan-mode header passes Center to
            // line up with its picker.
            if (verticalOptions.HasValue)
            {
                header.VerticalOptions = verticalOptions.Value;
            }
            Grid.SetRow(header, row);
            Grid.SetColumn(header, 0);
            header.SetValue(TooltipEffect.PositionProperty, TooltipEffect.TooltipPosition.Top);
            header.SetValue(TooltipEffect.BackgroundColorProperty, DynamicTheme.AccentColor);
            header.SetValue(TooltipEffect.TextColorProperty, Color.White);
            // The tooltip text is bound to a translation, like the caption label.
            header.SetBinding(TooltipEffect.TextProperty, Translate(tooltipKey));
            header.SetValue(TooltipEffect.HasTooltipProperty, true);

            var textLabel = new Label();
            textLabel.SetBinding(Label.TextProperty, Translate(textKey, "{0}"));
            textLabel.FontSize = Device.GetNamedSize(NamedSize.Subtitle, typeof(Label));
            header.Children.Add(textLabel);

            header.Children.Add(new Label
            {
                FontFamily = (OnPlatform<string>)Application.Current.Resources["MaterialFontFamily"],
                Text = "\uF2FC"
            });

            return header;
        }

        private static BoxView CreateSeparator(int row)
        {
            var separator = new BoxView
            {
                HeightRequest = 1,
                Color = Color.Black
            };
            Grid.SetRow(separator, row);
            Grid.SetColumn(separator, 0);
            // Spanning both columns draws the divider across the full width of the options grid.
            Grid.SetColumnSpan(separator, 2);
            return separator;
        }
    }
}
