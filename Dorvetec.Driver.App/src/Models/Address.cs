/*
 * Holds a delivery address with coordinates and access details for JSON exchange; when serialized,
 * a null AddressLine2 is left out instead of being written as null.
 */
using Newtonsoft.Json;

namespace Dorvetec.Driver.App.Models
{
    public class Address
    {
        public string AddressLine1 { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string AddressLine2 { get; set; }

        public string PostalCode { get; set; }

        public string City { get; set; }

        public double Longitude { get; set; }

        public double Latitude { get; set; }

        public string DoorCode { get; set; }

        public string StairCaseNumber { get; set; }
    }
}
