using System;
using Dorvetec.Driver.App.Resx;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Dorvetec.Driver.App.Extensions
{
    /// <summary>
    /// {extensions:Translate Text=KEY}: binds a text property to the translation of KEY, formatted
    /// with StringFormat when one is given.
    /// </summary>
    [ContentProperty(nameof(Text))]
    public class TranslateExtension : IMarkupExtension<BindingBase>
    {
        public string Text { get; set; }

        public string StringFormat { get; set; }

        public BindingBase ProvideValue(IServiceProvider serviceProvider)
        {
            var translation = AppTranslations.ResourceManager.GetString(Text, AppTranslations.Culture) ?? Text;
            return new Binding(Binding.SelfPath, BindingMode.OneWay, source: translation, stringFormat: StringFormat);
        }

        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider)
        {
            return ProvideValue(serviceProvider);
        }
    }
}
