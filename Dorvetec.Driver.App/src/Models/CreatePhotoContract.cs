/*
 * Pairs a base64-encoded photo with a Service string.
 */
namespace Dorvetec.Driver.App.Models
{
    public class CreatePhotoContract
    {
        public string PhotoBase64 { get; set; }
        public string Service { get; set; }
    }
}
