/*
 * Token request bodies. The credentials request sends a grant type set to "token" by default, plus
 * user name and password. The refresh variant adds a refresh_token property.
 */
using Newtonsoft.Json;

namespace Dorvetec.Driver.App.Interfaces
{
    public class TokenRequest
    {
        [JsonProperty("grant_type")]
        public string GrantType { get; set; } = "token";

        public TokenRequest(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        [JsonProperty("user_name")]
        public string UserName { get; set; }

        [JsonProperty("password")]
        public string Password { get; set; }
    }
    public class RefreshTokenRequest : TokenRequest
    {
        public RefreshTokenRequest(string userName, string password) : base(userName, password)
        {
        }

        /// <summary>
        /// Unlike the inherited properties, this one has no JsonProperty attribute.
        /// </summary>
        public string refresh_token { get; set; }
    }
}
