using System;

namespace Dorvetec.Driver.App.Components.Exceptions
{
    /// <summary>
    /// Reported with the compressed logs attached when the driver uploads them.
    /// </summary>
    public class UploadLogsException : Exception
    {
        public UploadLogsException(string message) : base(message)
        {
        }
    }
}
