/*
 * Holds summary statistics for a route's delivery timeliness and ratings, with change
 * notifications added by the PropertyChanged weaver.
 */
using PropertyChanged;
using System.Runtime.CompilerServices;

namespace Dorvetec.Driver.App.Models
{
    [AddINotifyPropertyChangedInterface]
    public class RouteSummary
    {
        public decimal AverageInTimePercent { get; set; }
        public string AverageInTimeString
        {
            get
            {
                // Formats with the current culture, so 95.5 shows as "95.5 %" or "95,5 %".
                return $"{ AverageInTimePercent} %";
            }
        }
        public decimal AverageRating { get; set; }
        public int NumberOfRatingsReceived { get; set; }
        public int NumberOfStops { get; set; }
        public int NumberOfFiveStars { get; set; }
    }
}
