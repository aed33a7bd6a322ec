/*
 * Sets the system status bar and navigation bar colours from Xamarin.Forms colours.
 */
using Xamarin.Forms;

namespace Dorvetec.Driver.App.Styling
{
    public interface IGlobalColorService
    {
        void SetStatusBarColor(Color color);

        void SetNavigationBarColor(Color color);
    }
}
