/*
 * Keeps app-wide theme colours in static properties, all derived from one fixed accent colour.
 * Load must run before the colours are read. It raises OnThemeApplied so that listeners can
 * restyle.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Dorvetec.Driver.App.Services;

namespace Dorvetec.Driver.App.Styling
{
    public static class DynamicTheme
    {
        private static string DEFAULT_ACCENT = "1BAD98";
        private static string DEFAULT_HEADER_FOREGROUND = "#fff";

        public static Color HeaderColor { get; set; }
        public static Color HeaderForegroundColor { get; set; }
        public static Color HeaderColorAccent { get; set; }
        public static Color AccentColor { get; set; }
        public static Color AccentColor2 { get; set; }
        /// <summary>
        /// True once the "Initialized" preference holds a non-empty string.
        /// </summary>
        public static bool IsLoaded => string.IsNullOrEmpty(Preferences.Get("Initialized", "")) == false;

        public static event EventHandler OnThemeApplied;

        public static void Load()
        {
            AccentColor = Color.FromHex(DEFAULT_ACCENT);

            // When IsLoaded, the header uses the accent unchanged. Otherwise it uses the accent at
            // half its luminosity.
            HeaderColor = IsLoaded ? Color.FromHex(DEFAULT_ACCENT) : AccentColor.WithLuminosity(AccentColor.Luminosity * 0.5);
            HeaderForegroundColor = Color.FromHex(DEFAULT_HEADER_FOREGROUND);
            // When luminosity is zero, HeaderColorAccent is not assigned and keeps its earlier
            // value.
            if (HeaderColor.Luminosity > 0)
            {
                HeaderColorAccent = HeaderColor.WithLuminosity(HeaderColor.Luminosity * 0.9);
            }
            // The same RGB as the accent at 50% opacity.
            AccentColor2 = Color.FromRgba(AccentColor.R, AccentColor.G, AccentColor.B, 0.5);
            OnThemeApplied?.Invoke(null, null);
        }
    }
}
