/*
 * Identifies a customer by id, display name and code.
 */
namespace Dorvetec.Driver.App.Models
{
    public class CustomerDetails
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
    }
}
