/*
 * Carries one stop as received in JSON, with change notification woven in by PropertyChanged. Both
 * nested service objects start as empty instances and keep them when the JSON holds null, so Stop
 * can read either one whichever StopType applies.
 */
using System;
using PropertyChanged;
using Newtonsoft.Json;

namespace Dorvetec.Driver.App.Models
{
    [AddINotifyPropertyChangedInterface]
    public class StopDto
    {
        public string Id { get; set; }

        [JsonProperty (NullValueHandling = NullValueHandling.Ignore)]
        public PickupDelivery PickupDelivery { get; set; } = new PickupDelivery();

        [JsonProperty (NullValueHandling = NullValueHandling.Ignore)]
        public ServicePoint ServicePoint { get; set; } = new ServicePoint();
        public string StopType { get; set; }
        public string Status { get; set; }
        public int SortOrder { get; set; }
        public DateTime TimeWindowStart { get; set; }
        public DateTime TimeWindowEnd { get; set; }
        public DateTime? EstimatedTime { get; set; }
        public DateTime? EstimatedTimeAdjusted { get; set; }
        public DateTime? CompletedAt { get; set; }
    }
}
