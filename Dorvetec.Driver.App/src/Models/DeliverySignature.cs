/*
 * Holds a captured signature with signer name, base64 image and URL; SignedAt may be null.
 */
using System;

namespace Dorvetec.Driver.App.Models
{
    public class DeliverySignature
    {
        public string FullName { get; set; }
        public string SignatureBase64 { get; set; }
        public DateTime? SignedAt { get; set; }
        public string Url { get; set; }
    }
}
