/*
 * Declares the Refit HTTP client for the route and stop endpoints, from which Refit builds the
 * implementation. StopService calls it to fetch the driver's route and stops, to start or load a
 * route, to make a stop in progress, and to update a stop. Other methods save or delete a stop's
 * signature, photos and scans, or read its messages.
 */
using Refit;
using System.Collections.Generic;
using System.Threading.Tasks;
using Dorvetec.Driver.App.Models;

namespace Dorvetec.Driver.App.Interfaces
{
    public interface IRouteApi
    {
        /// <summary>
        /// routeId has no placeholder in this path, so Refit sends it as a query-string parameter.
        /// </summary>
        [Get("/v1/routes")]
        Task<IEnumerable<Stop>> GetStopsAsync([AliasAs("routeId")] string routeId);

        [Get("/v1/routes/my-route")]
        Task<Route> GetMyRouteAsync();

        [Get("/v1/routes/{routeId}/stops/{stopId}")]
        Task<Stop> GetStopAsync([AliasAs("routeId")] string routeId, [AliasAs("stopId")] string stopId);

        /// <summary>
        /// Returns the stop the server makes in progress. StopService uses that stop as the next
        /// guided stop.
        /// </summary>
        [Put("/v1/routes/{routeId}/get-inprogress-guided")]
        Task<Stop> SetInprogressGuidedAsync([AliasAs("routeId")] string routeId);

        /// <summary>
        /// stopId has no alias and is bound to its placeholder by its parameter name.
        /// </summary>
        [Put("/v1/routes/{routeId}/set-inprogress-manual/{stopId}")]
        Task<Stop> SetInprogressManualAsync([AliasAs("routeId")] string routeId, string stopId);

        [Put("/v1/routes/{routeId}/start")]
        Task StartAsync([AliasAs("routeId")] string routeId);

        [Put("/v1/routes/{routeId}/load")]
        Task LoadAsync([AliasAs("routeId")] string routeId);

        [Put("/v1/stops/{stopId}/update")]
        Task UpdateStopStatusAsync([AliasAs("stopId")] string stopId, [Body] UpdateStopStatusContract updateContract);

        [Post("/v1/stops/{stopId}/signature")]
        Task SaveSignatureAsync([AliasAs("stopId")] string stopId, [Body] CreateSignatureContract contract);

        [Post("/v1/stops/{stopId}/photo2")]
        Task<string> SavePhotoAsync([AliasAs("stopId")] string stopId, [Body] CreatePhotoContract contract);

        [Post("/v1/stops/{stopId}/deletephoto2")]
        Task DeletePhotoAsync([AliasAs("stopId")] string stopId, [Body] DeletePhotoContract contract);

        /// <summary>
        /// Both parameters are bound to their path placeholders by name.
        /// </summary>
        [Put("/v1/routes/{routeId}/stops/{stopId}/stopmessages/readall")]
        Task ReadAllMessagesAsync(string routeId, string stopId);

        [Get("/v1/routes/{routeId}/stops/{stopId}/stopmessages")]
        Task<IEnumerable<StopMessage>> GetStopMessagesAsync([AliasAs("routeId")] string routeId, string stopId);

        [Post("/v1/stops/{stopId}/scanning")]
        Task SaveScanningAsync([AliasAs("stopId")] string stopId, [Body] DeliveryScanData scanning);
        
        [Get("/v1/routes/{routeId}/GetSummary")]    
        Task<RouteSummary> GetSummaryAsync([AliasAs("routeId")] string routeId);
    }
}
