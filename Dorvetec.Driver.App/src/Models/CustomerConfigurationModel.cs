/*
 * Describes per-customer feature settings as a tree of Setting objects, each an Enabled flag plus
 * a list of exception strings. CustomerConfiguration holds the delivery and pickup groups and the
 * manual-driving switch. The two groups share most switches, but HasPickup exists only on
 * delivery. TrackedItemsSetting adds a list of type strings to a Setting. Every nested settings
 * object and list is created on construction, so a new instance reads as all disabled with empty
 * lists.
 */
using System.Collections.Generic;

namespace Dorvetec.Driver.App.Models
{
    public class CustomerConfiguration
    {
        public string CustomerId { get; set; }
        public string HaulierId { get; set; }
        /// <summary>
        /// Delivery, Pickup and ManualDriving start as empty objects so callers can read nested
        /// settings without null checks.
        /// </summary>
        public DeliveryConfiguration Delivery { get; set; } = new DeliveryConfiguration();
        public PickupConfiguration Pickup { get; set; } = new PickupConfiguration();
        public Setting ManualDriving { get; set; } = new Setting();
    }

    /// <summary>
    /// DeliveryConfiguration and PickupConfiguration are separate types, so a switch added to one
    /// does not appear in the other.
    /// </summary>
    public class DeliveryConfiguration
    {
        public Setting SkipParcelScan { get; set; } = new Setting();
        public Setting RequirePhotoOnDelivery { get; set; } = new Setting();
        public Setting SkipSignatureOnDelivery { get; set; } = new Setting();
        public Setting RequirePhotoOnPickup { get; set; } = new Setting();
        public Setting SkipSignatureOnPickup { get; set; } = new Setting();
        public Setting HasPickup { get; set; } = new Setting();
        public TrackedItemsSetting TrackedItems { get; set; } = new TrackedItemsSetting();
    }

    public class PickupConfiguration
    {
        public Setting SkipParcelScan { get; set; } = new Setting();
        public Setting RequirePhotoOnDelivery { get; set; } = new Setting();
        public Setting SkipSignatureOnDelivery { get; set; } = new Setting();
        public Setting RequirePhotoOnPickup { get; set; } = new Setting();
        public Setting SkipSignatureOnPickup { get; set; } = new Setting();
        public TrackedItemsSetting TrackedItems { get; set; } = new TrackedItemsSetting();
    }

    public class Setting
    {
        public bool Enabled { get; set; }

        public List<string> Exceptions { get; set; } = new List<string>();
    }

    public class TrackedItemsSetting: Setting
    {
        public List<string> Types { get; set; } = new List<string>();
    }
}
