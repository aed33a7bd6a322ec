/*
 * A single tag string: a hash sign followed by the word Pickup.
 */
namespace Dorvetec.Driver.App.Constants
{
    public static class Tags
    {
        public const string PickupTag = "#Pickup";
    }
}
