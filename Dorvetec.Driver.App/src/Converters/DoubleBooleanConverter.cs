/*
 * One-way converter that turns a convertible number into whether it is above zero.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Dorvetec.Driver.App.Converters
{
    /// <summary>
    /// True when a number is above zero.
    /// </summary>
    public class DoubleBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return System.Convert.ToDouble(value ?? 0) > 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
