using System.Collections.Generic;

namespace Dorvetec.Driver.App.Models
{
    /// <summary>
    /// Body for saving a stop's end status with the position it was saved at.
    /// </summary>
    public class UpdateStopStatusContract
    {
        public string DriverComment { get; set; }
        public List<TrackedItem> TrackedItems { get; set; }
        public string Status { get; set; }
        public string SubStatus { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double? Accuracy { get; set; }
    }
}
