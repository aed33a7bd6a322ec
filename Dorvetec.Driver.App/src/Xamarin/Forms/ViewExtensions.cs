/*
 * Resolves view model T from the container and lets the callback adjust it. It then sets the
 * model's navigation and makes it the page's binding context; all of this is skipped when no
 * provider exists.
 */
using System;
using Dorvetec.Driver.App;
using Dorvetec.Driver.App.ViewModels;

namespace Xamarin.Forms
{
    public static class ViewExtensions
    {
		public static void SetViewModel<T>(this Page page, Func<T, T> callback) where T : ViewModelBase
		{
			if (Startup.ServiceProvider == null)
			{
				return;
			}

			var model = (T) Startup.ServiceProvider.GetService(typeof(T));
			callback(model);

			model.Navigation = page.Navigation;
			page.BindingContext = model;
		}
    }
}
