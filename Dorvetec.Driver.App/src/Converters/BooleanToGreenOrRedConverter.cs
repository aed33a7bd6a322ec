/*
 * One-way converter: only a boxed true gives Color.Green; false, null or any non-bool value gives
 * Color.Red.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Dorvetec.Driver.App.Converters
{
    /// <summary>
    /// Green when true, red when false.
    /// </summary>
    public class BooleanToGreenOrRedConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is bool b && b ? Color.Green : Color.Red;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Converting back is not supported, so use it only in OneWay bindings.
            throw new NotSupportedException();
        }
    }
}
