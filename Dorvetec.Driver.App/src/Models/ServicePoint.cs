/*
 * Formats the service point's address as line one, postal code and city, or returns an empty
 * string when there is no address.
 */
namespace Dorvetec.Driver.App.Models
{
    public class ServicePoint : ServicePointDto
    {
        public string AddressString
        {
            get
            {
                if (Address != null)
                {
                    return $"{Address.AddressLine1}, {Address.PostalCode} {Address.City}";
                }

                return "";
            }
        }
    }
}
