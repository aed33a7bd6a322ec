namespace Dorvetec.Driver.App.Models
{
    /// <summary>
    /// Counts of one tracked item type handed over and taken back at a stop.
    /// </summary>
    public class TrackedItem
    {
        public string Type { get; set; }
        public int? IncomingCount { get; set; }
        public int? OutgoingCount { get; set; }
    }
}
