using Xamarin.Forms;

namespace Dorvetec.Driver.App.Components
{
    /// <summary>
    /// Entry for keyboard-wedge scanners: the scanner types the barcode and ends it with Enter,
    /// so the platform keeps the soft keyboard hidden while it has focus.
    /// </summary>
    public class HideSoftKeyboardEntry : Entry
    {
    }
}
