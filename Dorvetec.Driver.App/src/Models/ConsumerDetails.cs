/*
 * Groups a consumer's contact details and delivery preferences: a main phone and email, lists of
 * extra ones, a free-text comment, a delivery option and a door code.
 */
namespace Dorvetec.Driver.App.Models
{
    using System.Collections.Generic;

    public class ConsumerDetails
    {
        public string Name { get; set; }
        public string PhoneNumber { get; set; }
        public List<string> ExtraPhoneNumbers { get; set; }
        public string Email { get; set; }
        public List<string> ExtraEmails { get; set; }
        public string Comment { get; set; }
        public string DeliveryOption { get; set; }
        public string DoorCode { get; set; }
    }
}
