/*
 * A Refit interface in which each method maps to one HTTP call under /v2/driver. Refit supplies
 * the implementation, reading responses into the returned models and sending the tracking request
 * as the body.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Dorvetec.Driver.App.Models;
using Refit;
namespace Dorvetec.Driver.App.Services.API
{
    public interface IDriverApi
    {
        [Get("/v2/driver/configs")]
        Task<List<CustomerConfiguration>> GetConfigurations();

        [Post("/v2/driver/tracking")]
        Task PushDriverTrackingUpdated([Body] TrackingUpdateRequest request);

        /// <summary>
        /// The customerId argument fills the matching path segment of the URL.
        /// </summary>
        [Get("/v2/driver/statusoptions/{customerId}")]
        Task<StatusOptions> GetStatusOptionsAsync(string customerId);
    }
}
