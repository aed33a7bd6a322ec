/*
 * Holds one pickup or delivery job as exchanged in JSON, with change notification woven into every
 * auto-property by the PropertyChanged attribute so bound views refresh. Nested objects start as
 * empty instances so callers can read them without null checks. The NullValueHandling.Ignore
 * attributes keep those defaults when the JSON carries null and drop null values when serializing.
 */
using System.Collections.Generic;
using PropertyChanged;
using Newtonsoft.Json;

namespace Dorvetec.Driver.App.Models
{
    [AddINotifyPropertyChangedInterface]
    public class PickupDeliveryDto
    {
        public string ServiceType { get; set; }
        
        [JsonProperty (NullValueHandling = NullValueHandling.Ignore)]
        public Address PickupAddress { get; set; } = new Address();

        [JsonProperty (NullValueHandling = NullValueHandling.Ignore)]
        public Address DeliveryAddress { get; set; } = new Address();

        public string SenderName { get; set; }

        /// <summary>
        /// No initializer, so these lists stay null unless the JSON supplies them.
        /// </summary>
        public List<string> OrderReferences { get; set; }
        public List<string> ExternalOrderReferences { get; set; }

        public string CustomerReference { get; set; }
        public string TrackingId { get; set; }

        public string HaulierComment { get; set; }
        public string ExtraInfo { get; set; }


        [JsonProperty (NullValueHandling = NullValueHandling.Ignore)]
        public CustomerDetails CustomerDetails { get; set; } = new CustomerDetails();

        [JsonProperty (NullValueHandling = NullValueHandling.Ignore)]
        public ConsumerDetails ConsumerDetails { get; set; } = new ConsumerDetails();

        /// <summary>
        /// Unlike the neighbouring objects this has no Ignore attribute, so a JSON null replaces
        /// the default instance; Stop reads it with null-conditional access.
        /// </summary>
        public DeliveryScanData ScanData { get; set; } = new DeliveryScanData();

        public double Weight { get; set; }
        public string ServiceCode { get; set; }
        /// <summary>
        /// Nullable, so an absent leg number stays null instead of becoming zero.
        /// </summary>
        public int? LegNumber { get; set; }
        public string SecondLegRouteNumber { get; set; }

        [JsonProperty (NullValueHandling = NullValueHandling.Ignore)]
        public ProofOfCompletion ProofOfPickup { get; set; } = new ProofOfCompletion();

        [JsonProperty (NullValueHandling = NullValueHandling.Ignore)]
        public ProofOfCompletion ProofOfDelivery { get; set; } = new ProofOfCompletion();

        [JsonProperty (NullValueHandling = NullValueHandling.Ignore)]
        public List<TrackedItem> TrackedItems { get; set; } = new List<TrackedItem>();

        [JsonProperty (NullValueHandling = NullValueHandling.Ignore)]
        public List<StopMessage> Messages { get; set; } = new List<StopMessage>();
    }
}
