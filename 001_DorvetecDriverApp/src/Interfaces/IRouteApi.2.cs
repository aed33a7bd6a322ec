using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using Dorvetec.Driver.App.Models;
using Refit;
namespace Dorvetec.Driver.App.Interfaces
{
    public interface IRouteApi
    {
        /// <summary>
        /// Refit generates the implementation; placeholders in braces bind to parameters of the
        /// same name.
        /// </summary>
        [Get("/v1/route/{routeId}/stops")]
        Task<IEnumerable<Stop>> GetStopsAsync(string routeId);

        [Get("/v1/route")]
        Task<Route> GetMyRouteAsync();

        [Get("/v1/route/{routeId}/stops/{stopId}")]
        Task<Stop> GetStopAsync(string routeId, string stopId);

        /// <summary>
        /// Lets the server choose the next in-progress stop, whereas the manual call names the
        /// stop.
        /// </summary>
        [Put("/v1/route/{routeId}/inprogress/guided")]
        Task<Stop> SetInprogressGuidedAsync(string routeId);

        [Put("/v1/route/{routeId}/inprogress/{stopId}")]
        Task<Stop> SetInprogressManualAsync(string routeId, string stopId);

        [Post("/v1/route/{routeId}/start")]
        Task StartAsync(string routeId);

        [Post("/v1/route/{routeId}/load")]
        Task LoadAsync(string routeId);

        [Put("/v1/route/stops/{stopId}")]
        Task UpdateStopStatusAsync(string stopId, [Body] UpdateStopStatusContract updateContract);

        [Post("/v1/route/stops/{stopId}/signature")]
        Task SaveSignatureAsync(string stopId, [Body] CreateSignatureContract contract);

        [Post("/v1/route/stops/{stopId}/photo")]
        Task<string> SavePhotoAsync(string stopId, [Body] CreatePhotoContract contract);

        /// <summary>
        /// A DELETE that carries a body; some proxies or servers may drop the body.
        /// </summary>
        [Delete("/v1/route/stops/{stopId}/photo")]
        Task DeletePhotoAsync(string stopId, [Body] DeletePhotoContract contract);

        [Put("/v1/route/{routeId}/stops/{stopId}/messages/read")]
        Task ReadAllMessagesAsync(string routeId, string stopId);

        /// <summary>
        /// This overload of GetStopsAsync returns messages; routeId has no matching placeholder in
        /// the path.
        /// </summary>
        [Get("/v1/route/stops/{stopId}/messages")]
        Task<IEnumerable<StopMessage>> GetStopsAsync(string routeId, string stopId);

        [Post("/v1/route/stops/{stopId}/scandata")]
        Task SaveScanningAsync(string stopId, [Body] DeliveryScanData scanning);

        [Get("/v1/route/{routeId}/completedsummary")]
        Task<RouteSummary> GetSummaryAsync(string routeId);
    }
}
