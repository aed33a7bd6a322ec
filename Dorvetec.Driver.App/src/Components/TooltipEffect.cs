/*
 * Declares attached bindable properties owned by TooltipEffect, so any view can carry tooltip
 * settings in XAML. The class only stores them and their defaults; it has no Get/Set helpers or
 * change handlers.
 */
using Xamarin.Forms;

namespace Dorvetec.Driver.App.Components
{
    /// <summary>
    /// Attached properties of a tooltip that the platform shows beside a view when HasTooltip is
    /// set.
    /// </summary>
    public static class TooltipEffect
    {
        /// <summary>
        /// The side of the view the tooltip is placed on. Bottom is the default of
        /// PositionProperty.
        /// </summary>
        public enum TooltipPosition
        {
            Top,
            Bottom,
            Left,
            Right
        }

        public static readonly BindableProperty HasTooltipProperty = BindableProperty.CreateAttached("HasTooltip", typeof(bool), typeof(TooltipEffect), false);

        public static readonly BindableProperty TextProperty = BindableProperty.CreateAttached("Text", typeof(string), typeof(TooltipEffect), null);

        /// <summary>
        /// Color.Default marks the colour as not set, for both TextColor and BackgroundColor.
        /// </summary>
        public static readonly BindableProperty TextColorProperty = BindableProperty.CreateAttached("TextColor", typeof(Color), typeof(TooltipEffect), Color.Default);

        public static readonly BindableProperty BackgroundColorProperty = BindableProperty.CreateAttached("BackgroundColor", typeof(Color), typeof(TooltipEffect), Color.Default);

        public static readonly BindableProperty PositionProperty = BindableProperty.CreateAttached("Position", typeof(TooltipPosition), typeof(TooltipEffect), TooltipPosition.Bottom);
    }
}
