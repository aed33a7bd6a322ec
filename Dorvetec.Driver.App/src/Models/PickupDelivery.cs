/*
 * Adds display strings and service-type flags on top of the deserialized pickup or delivery data,
 * formatting each address as line one, then postal code and city.
 */
namespace Dorvetec.Driver.App.Models
{
    public class PickupDelivery : PickupDeliveryDto
    {
        public string DeliveryAddressString
        {
            get
            {
                // Yields an empty string when the address has been set to null; otherwise a value
                // such as "Main St 1, 1234 Town".
                return DeliveryAddress != null
                    ? $"{DeliveryAddress?.AddressLine1}, {DeliveryAddress?.PostalCode} {DeliveryAddress?.City}"
                    : string.Empty;
            }
        }

        public string PickupAddressString
        {
            get
            {
                return PickupAddress != null
                    ? $"{PickupAddress.AddressLine1}, {PickupAddress.PostalCode} {PickupAddress.City}"
                    : string.Empty;
            }
        }

        public string SenderInfoString
        {
            get
            {
                return PickupAddress != null
                    ? $"{SenderName} - {PickupAddress.AddressLine1}, {PickupAddress.PostalCode} {PickupAddress.City}"
                    : string.Empty;
            }
        }

        /// <summary>
        /// Exact, case-sensitive match, so any other ServiceType, including null, makes both flags
        /// false.
        /// </summary>
        public bool IsPickup => ServiceType == "pickup";
        public bool IsDelivery => ServiceType == "delivery";
    }
}
