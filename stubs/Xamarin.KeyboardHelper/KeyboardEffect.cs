// Stand-in for the Xamarin.KeyboardHelper package: the attached properties and effect, with no renderer behind them.
using Xamarin.Forms;

namespace Xamarin.KeyboardHelper
{
    public static class KeyboardEffect
    {
        public static readonly BindableProperty EnableKeyboardProperty = BindableProperty.CreateAttached("EnableKeyboard", typeof(bool), typeof(KeyboardEffect), true);
        public static readonly BindableProperty RequestFocusProperty = BindableProperty.CreateAttached("RequestFocus", typeof(bool), typeof(KeyboardEffect), false);

        public static bool GetEnableKeyboard(BindableObject view) => (bool)view.GetValue(EnableKeyboardProperty);

        public static void SetEnableKeyboard(BindableObject view, bool value) => view.SetValue(EnableKeyboardProperty, value);

        public static bool GetRequestFocus(BindableObject view) => (bool)view.GetValue(RequestFocusProperty);

        public static void SetRequestFocus(BindableObject view, bool value) => view.SetValue(RequestFocusProperty, value);
    }

    public class KeyboardEnableEffect : RoutingEffect
    {
        public KeyboardEnableEffect() : base("KeyboardHelper.KeyboardEnableEffect")
        {
        }
    }
}
