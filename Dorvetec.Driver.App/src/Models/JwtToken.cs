/*
 * Mirrors the claim names of a decoded JWT payload, so property names match the JSON keys exactly.
 * auth_time, exp and iat are ints holding seconds since the Unix epoch, per the JWT standard.
 */
namespace Dorvetec.Driver.App.Models
{
    public class JwtToken
    {
        public string sub { get; set; }
        public string iss { get; set; }
        public string cognitousername { get; set; }
        public string aud { get; set; }
        public string customhaulier_id { get; set; }
        public string event_id { get; set; }
        public string token_use { get; set; }
        public int auth_time { get; set; }
        public string name { get; set; }
        public string phone_number { get; set; }
        public int exp { get; set; }
        public int iat { get; set; }
        public string email { get; set; }
    }
}
