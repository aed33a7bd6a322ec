/*
 * One-way converter that passes DateTime values to Humanizer and returns anything else unchanged.
 */
using System;
using System.Globalization;
using Humanizer;
using Xamarin.Forms;

namespace Dorvetec.Driver.App.Converters
{
    /// <summary>
    /// Shows a time relative to now, e.g. "2 hours ago".
    /// </summary>
    public class HumanizeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // utcDate false makes Humanizer treat the time as local and compare it with the local
            // now. The culture picks the language of the text.
            return value is DateTime time ? time.Humanize(false, null, culture) : value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
