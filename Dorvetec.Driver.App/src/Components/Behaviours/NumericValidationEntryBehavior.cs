/*
 * Behavior that subscribes to the entry's TextChanged while attached and puts back the previous
 * text whenever the new text holds a non-digit. Detaching unsubscribes.
 */
using System.Linq;
using Xamarin.Forms;

namespace Dorvetec.Driver.App.Components.Behaviours
{
    /// <summary>
    /// Lets only digits into the entry: a change that adds anything else is undone.
    /// </summary>
    public class NumericValidationEntryBehavior : Behavior<Entry>
    {
        protected override void OnAttachedTo(Entry entry)
        {
            entry.TextChanged += RejectNonDigits;
            base.OnAttachedTo(entry);
        }

        protected override void OnDetachingFrom(Entry entry)
        {
            entry.TextChanged -= RejectNonDigits;
            base.OnDetachingFrom(entry);
        }

        private static void RejectNonDigits(object sender, TextChangedEventArgs args)
        {
            // Null or cleared text passes, so the entry can be blank. A minus sign or decimal
            // point is rejected: pasting "12a" over "12" restores "12". That raises TextChanged
            // again with all-digit text, so it stops there.
            if (!string.IsNullOrEmpty(args.NewTextValue) && !args.NewTextValue.All(char.IsDigit))
            {
                ((Entry)sender).Text = args.OldTextValue;
            }
        }
    }
}
