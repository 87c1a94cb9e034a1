/*
 * Holds a timeline's statuses read from JSON, with the error fields inherited from BaseMetadata.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SeldeBex.Metadata
{
    public class StatusCollectionMetadata : BaseMetadata
    {
        [JsonProperty("statuses")]
        public List<StatusMetadata> Statuses { get; internal set; }
    }
}
