/*
 * Lower-case, one-word string codes for the two stop types.
 */
namespace Dorvetec.Driver.App.Constants
{
    public static class StopTypes
    {
        public const string ServicePoint = "servicepoint";
        public const string PickupDelivery = "pickupdelivery";
    }
}
