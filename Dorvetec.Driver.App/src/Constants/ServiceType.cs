/*
 * Lower-case string codes for three service kinds: delivery, pickup and dropoff.
 */
namespace Dorvetec.Driver.App.Constants
{
    public static class ServiceType
    {
        public const string Delivery = "delivery";
        public const string Pickup = "pickup";
        public const string DropOff = "dropoff";
    }
}
