using System;

namespace Dorvetec.Driver.App.Models
{
    /// <summary>
    /// A message on a stop, from the haulier or another sender.
    /// </summary>
    public class StopMessage
    {
        public string Id { get; set; }
        public DateTime CreatedAt { get; set; }
        public string Sender { get; set; }
        public string SenderType { get; set; }
        public bool HasBeenRead { get; set; }
        public string Message { get; set; }
    }
}
