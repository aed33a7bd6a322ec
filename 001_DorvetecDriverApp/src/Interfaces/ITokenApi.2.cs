using System;
using System.Net.Http;
using System.Threading.Tasks;
using Dorvetec.Driver.App.Models;
using Refit;
namespace Dorvetec.Driver.App.Interfaces
{
    /// <summary>
    /// The token endpoint takes form fields rather than JSON.
    /// </summary>
    [Headers("Content-Type: application/x-www-form-urlencoded")]
    public interface ITokenApi
    {
        [Post("/Token")]
        Task<AuthToken> LoginAsync([Body(BodySerializationMethod.UrlEncoded)]TokenRequest tokenRequest);

        /// <summary>
        /// Posts to the same endpoint as login; only the request body differs.
        /// </summary>
        [Post("/Token")]
        Task<AuthToken> TokenAsync([Body(BodySerializationMethod.UrlEncoded)] RefreshTokenRequest tokenRequest);
    }
}
