/*
 * Plain settable properties. Accuracy, Bearing and Speed are nullable and may be left unset,
 * unlike the coordinates and the two counters.
 */
namespace Dorvetec.Driver.App.Models
{
    /// <summary>
    /// Body for pushing one driver position.
    /// </summary>
    public class TrackingUpdateRequest
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double? Accuracy { get; set; }
        public int? Bearing { get; set; }
        public int MetersMoved { get; set; }
        public int SecondsSinceLastUpdate { get; set; }
        public int? Speed { get; set; }
    }
}
