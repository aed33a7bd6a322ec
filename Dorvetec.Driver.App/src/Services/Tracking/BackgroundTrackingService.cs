/*
 * Forwards Start and Stop to the IBackgroundServiceHelper implementation that the Xamarin.Forms
 * DependencyService supplies. The implementation is looked up once, when this wrapper is
 * constructed, and reused for every call.
 */
using Xamarin.Forms;

namespace Dorvetec.Driver.App.Services.Tracking
{
    public class BackgroundTrackingService : IBackgroundServiceHelper
    {
        private IBackgroundServiceHelper _platformSpecificService;

        public BackgroundTrackingService()
        {
            _platformSpecificService = DependencyService.Get<IBackgroundServiceHelper>();
        }
        public void Start()
        {
            _platformSpecificService.Start();
        }

        public void Stop()
        {
            _platformSpecificService.Stop();
        }
    }
}
