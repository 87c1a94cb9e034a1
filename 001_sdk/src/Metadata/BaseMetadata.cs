/*
 * Carries an API call's failure, either as a caught exception or as the JSON error text; success
 * means neither is set.
 */
using System;
using Newtonsoft.Json;

namespace SeldeBex.Metadata
{
    public class BaseMetadata
    {
        [JsonIgnore]
        public Exception Exception { get; internal set; }

        [JsonProperty("error")]
        public string ErrorMessage { get; internal set; }

        public bool IsSuccess => Exception == null && string.IsNullOrEmpty(ErrorMessage);
    }
}
