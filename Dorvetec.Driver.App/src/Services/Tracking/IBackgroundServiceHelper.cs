/*
 * A start and stop pair for a background service.
 */
namespace Dorvetec.Driver.App.Services.Tracking
{
    public interface IBackgroundServiceHelper
    {
        void Start();

        void Stop();
    }
}
