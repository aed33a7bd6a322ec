/*
 * Defines a customer's selectable delivery and pickup statuses. Each status has localized texts
 * and a list of sub-statuses, whose tag and RequireUserInput flag mark whether user input is
 * required. Text pairs a language code with its display string.
 */
using System.Collections.Generic;

namespace Dorvetec.Driver.App.Models
{
    public class StatusOptions
    {
        public string CustomerId { get; set; }
        public List<StatusOption> DeliveryStatuses { get; set; }
        public List<StatusOption> PickupStatuses { get; set; }

        public static string[] SupportedLanguages()
        {
            // Returns a new array on each call, so callers may modify it.
            return new string[] { "en", "sv", "da" };
        }
    }

    public class StatusOption
    {
        public string Status { get; set; }
        public List<Text> Texts { get; set; }
        public List<SubStatus> SubStatuses { get; set; }
    }

    public class SubStatus
    {
        public List<Text> Texts { get; set; }
        public string Tag { get; set; }
        public bool RequireUserInput { get; set; }
    }

    public class Text
    {
        public string LanguageCode { get; set; }
        public string DisplayText { get; set; }
    }
}
