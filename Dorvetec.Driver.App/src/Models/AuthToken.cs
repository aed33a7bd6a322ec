/*
 * Carries the token pair read from JSON, mapping id_token to AccessToken and refresh_token to
 * RefreshToken.
 */
using Newtonsoft.Json;

namespace Dorvetec.Driver.App.Models
{
    public class AuthToken
    {
        [JsonProperty("id_token")]
        public string AccessToken { get; set; }

        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }
    }
}
