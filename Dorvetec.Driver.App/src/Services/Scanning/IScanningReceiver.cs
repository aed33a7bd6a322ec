namespace Dorvetec.Driver.App.Services.Scanning
{
    /// <summary>
    /// Sender of the "SCAN" message, which carries a barcode from the device's built-in scanner.
    /// </summary>
    public interface IScanningReceiver
    {
    }
}
