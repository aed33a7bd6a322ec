/*
 * Data holder pairing an Address with a service type string.
 */
namespace Dorvetec.Driver.App.Models
{
    public class ServicePointDto
    {
        public Address Address { get; set; }
        public string ServiceType { get; set; }
    }
}
