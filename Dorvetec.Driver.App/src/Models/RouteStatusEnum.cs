/*
 * Upper-case route states; ASSIGNED is zero and therefore the default value.
 */
namespace Dorvetec.Driver.App.Models
{
    public enum RouteStatusEnum
    {
        ASSIGNED,
        STARTED,
        COMPLETED,
        LOADING
    }
}
