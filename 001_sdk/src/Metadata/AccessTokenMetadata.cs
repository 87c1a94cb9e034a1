/*
 * Holds the fields of an access-token JSON response, mapped by Newtonsoft.Json from snake_case
 * keys; the setters are internal, so other assemblies can only read them.
 */
using Newtonsoft.Json;

namespace SeldeBex.Metadata
{
    public class AccessTokenMetadata : BaseMetadata
    {
        [JsonProperty("access_token")]
        public string Token { get; internal set; }

        [JsonProperty("expires_in")]
        public int ExpiresIn { get; internal set; }

        [JsonProperty("uid")]
        public string Uid { get; internal set; }

        [JsonProperty("refresh_token")]
        public string RefreshToken { get; internal set; }
    }
}
