/*
 * Result of checking an access token: the uid of the user it belongs to.
 */
using Newtonsoft.Json;

namespace SeldeBex.Metadata
{
    public class TokenInfoMetadata : BaseMetadata
    {
        [JsonProperty("uid")]
        public string Uid { get; internal set; }
    }
}
