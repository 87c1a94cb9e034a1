/*
 * Maps a user's JSON profile: a numeric id, unlike the string ids of statuses and comments, plus
 * screen name, avatar, profile address and personal address.
 */
using Newtonsoft.Json;

namespace SeldeBex.Metadata
{
    public class UserMetadata : BaseMetadata
    {
        [JsonProperty("id")]
        public long Id { get; internal set; }

        [JsonProperty("screen_name")]
        public string ScreenName { get; internal set; }

        [JsonProperty("profile_image_url")]
        public string ProfileImageUrl { get; internal set; }

        [JsonProperty("profile_url")]
        public string ProfileUrl { get; internal set; }

        [JsonProperty("url")]
        public string Url { get; internal set; }
    }
}
