/*
 * Maps one emotion from JSON: the phrase written in text and the address of its image.
 */
using Newtonsoft.Json;

namespace SeldeBex.Metadata
{
    public class EmotionMetadata
    {
        [JsonProperty("phrase")]
        public string Phrase { get; internal set; }

        [JsonProperty("url")]
        public string Url { get; internal set; }
    }
}
