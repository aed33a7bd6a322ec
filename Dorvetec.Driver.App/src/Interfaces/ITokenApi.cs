/*
 * Refit client for the OAuth token endpoint. Both methods post a form-encoded body to the same
 * path, one with credentials and one with a refresh request.
 */
using Refit;
using System.Threading.Tasks;
using Dorvetec.Driver.App.Models;

namespace Dorvetec.Driver.App.Interfaces
{
    public interface ITokenApi
    {
        [Post("/OAuth/Token")]
        Task<AuthToken> LoginAsync([Body(BodySerializationMethod.UrlEncoded)] TokenRequest tokenRequest);

        [Post("/OAuth/Token")]
        Task<AuthToken> TokenAsync([Body(BodySerializationMethod.UrlEncoded)] RefreshTokenRequest tokenRequest);
    }
}
