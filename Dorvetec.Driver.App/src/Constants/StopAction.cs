/*
 * Lower-case string codes for the two actions, delivering and loading.
 */
namespace Dorvetec.Driver.App.Constants
{
    public static class StopAction
    {
        public const string Delivering = "delivering";
        public const string Loading = "loading";
    }
}
