/*
 * One-way converter that upper-cases text using the binding's culture.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Dorvetec.Driver.App.Converters
{
    /// <summary>
    /// Shows a text in upper case.
    /// </summary>
    public class UpperCaseConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null or a non-string value gives null, not the value itself. The culture decides
            // letters such as the Turkish i.
            return (value as string)?.ToUpper(culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
