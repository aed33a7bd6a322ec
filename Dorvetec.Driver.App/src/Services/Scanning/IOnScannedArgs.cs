/*
 * Carries one scanned barcode as a settable string.
 */
namespace Dorvetec.Driver.App.Services.Scanning
{
    public interface IOnScannedArgs
    {
        string Barcode { get; set; }
    }
}
