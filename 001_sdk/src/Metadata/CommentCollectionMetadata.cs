/*
 * Shapes the JSON of a status's comment list. The collection inherits the error fields, while each
 * comment holds an id, its text and the author's user record, and has no error fields of its own.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SeldeBex.Metadata
{
    public class CommentCollectionMetadata : BaseMetadata
    {
        [JsonProperty("comments")]
        public List<CommentMetadata> Comments { get; internal set; }
    }

    public class CommentMetadata
    {
        [JsonProperty("id")]
        public string Id { get; internal set; }

        [JsonProperty("text")]
        public string Text { get; internal set; }

        [JsonProperty("user")]
        public UserMetadata User { get; internal set; }
    }
}
