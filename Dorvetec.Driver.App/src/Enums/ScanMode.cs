/*
 * Three scan sources; Camera has value zero, so default(ScanMode) is Camera.
 */
namespace Dorvetec.Driver.App.Enums
{
    public enum ScanMode
    {
        Camera,
        ExternalUnit,
        BuiltIn
    }
}
