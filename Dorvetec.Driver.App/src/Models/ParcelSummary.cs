/*
 * Tracks one parcel code with flags for whether it was scanned and whether it was added; changes
 * raise notifications.
 */
using System.Runtime.CompilerServices;
using PropertyChanged;
using Dorvetec.Driver.App.Models;

namespace Dorvetec.Driver.App.Models
{
    [AddINotifyPropertyChangedInterface]
    public class ParcelSummary
    {
        public string Code { get; set; }
        public bool Scanned { get; set; }
        public bool Added { get; set; }
    }
}
