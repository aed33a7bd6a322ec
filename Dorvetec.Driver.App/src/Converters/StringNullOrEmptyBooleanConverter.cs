/*
 * One-way converter: true for a non-empty string; null, empty text and any non-string value give
 * false.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Dorvetec.Driver.App.Converters
{
    /// <summary>
    /// True when the text holds something.
    /// </summary>
    public class StringNullOrEmptyBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Whitespace-only text such as " " still counts as content and gives true.
            return !string.IsNullOrEmpty(value as string);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
