/*
 * Tracks a delivery's parcel codes as planned, loaded and scanned lists, plus an override flag
 * with its reason. The PropertyChanged weaver adds change notifications.
 */
using System.Collections.Generic;
using PropertyChanged;

namespace Dorvetec.Driver.App.Models
{
    [AddINotifyPropertyChangedInterface]
    public class DeliveryScanData
    {
        public List<string> Planned { get; set; } = new();
        public List<string> Loaded { get; set; } = new();
        public List<string> Scanned { get; set; } = new();
        public bool Override { get; set; }
        public string OverrideReason { get; set; }
    }
}
