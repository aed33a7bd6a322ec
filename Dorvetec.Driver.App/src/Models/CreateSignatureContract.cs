/*
 * Holds a signer's full name, a base64-encoded signature and a Service string.
 */
namespace Dorvetec.Driver.App.Models
{
    public class CreateSignatureContract
    {
        public string FullName { get; set; }
        public string SignatureBase64 { get; set; }
        public string Service { get; set; }
    }
}
