/*
 * Builds the header row for each group of DeliveriesList: a horizontal strip with a toggle button
 * and a bold title. Both controls bind to the group object, and clicking the button calls
 * Header_Tapped with that group.
 */
using Dorvetec.Driver.App.ViewModels.Delivery;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Dorvetec.Driver.App.Styling;

namespace Dorvetec.Driver.App.Views.Delivery
{
    public partial class DrivingList : ContentPage
    {
        /// <summary>
        /// Group header: a button that expands or collapses the group, and its title with the count.
        /// </summary>
        private void CreateGroupHeaderTemplate ()
        {
            // The factory runs for each header cell the list creates, so every cell gets its own
            // controls and handler.
            this.DeliveriesList.GroupHeaderTemplate = new DataTemplate(() =>
            {
                // Header of Cell
                // The colour is read when the cell is built; cells already shown keep the old
                // value after a theme change.
                StackLayout headerStack = new StackLayout { Orientation = StackOrientation.Horizontal, Padding = new Thickness(5), BackgroundColor = DynamicTheme.HeaderColorAccent };

                var toggleIcon = new FontImageSource
                {
                    Color = Color.White,
                    Size = 24
                };
                toggleIcon.SetDynamicResource(FontImageSource.FontFamilyProperty, "MaterialFontFamily");
                // The glyph comes from ExpandCollapseIcon, so the icon follows that property's
                // change notifications.
                toggleIcon.SetBinding(FontImageSource.GlyphProperty, "ExpandCollapseIcon");

                var aToggleButton = new Button{
                           BackgroundColor = DynamicTheme.HeaderColorAccent,
                           ImageSource = toggleIcon
                };
                // The "." path binds the whole group, which lets Header_Tapped tell which group
                // was clicked.
                aToggleButton.SetBinding(Button.CommandParameterProperty, ".");
                aToggleButton.Clicked += Header_Tapped;
                headerStack.Children.Add(aToggleButton);

                var titleLabel = new Label{ 
                    TextColor = Color.White,
                    VerticalTextAlignment = TextAlignment.Center,
                    HorizontalTextAlignment = TextAlignment.Center,
                    Padding = new Thickness(12),
					FontSize = Device.GetNamedSize (NamedSize.Medium, typeof (Label)),
					FontAttributes = FontAttributes.Bold,
                };
                // Title text comes from TitleWithCount.
                titleLabel.SetBinding(Label.TextProperty, "TitleWithCount");
                headerStack.Children.Add(titleLabel);

                // GroupHeaderTemplate must produce a Cell, so the layout is wrapped in a ViewCell.
                var aViewCell = new ViewCell();
                aViewCell.View = headerStack;

                return aViewCell;

            });

        }

    }
}
