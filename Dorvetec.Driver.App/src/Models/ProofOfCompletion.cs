using System.Collections.Generic;

namespace Dorvetec.Driver.App.Models
{
    /// <summary>
    /// What the driver recorded when completing a pickup or a delivery.
    /// </summary>
    public class ProofOfCompletion
    {
        public string Comment { get; set; }
        public List<string> PhotoUrls { get; set; } = new List<string>();
        public DeliverySignature Signature { get; set; }
    }
}
