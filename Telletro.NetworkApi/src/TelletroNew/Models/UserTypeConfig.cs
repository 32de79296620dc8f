/*
 * Newtonsoft.Json maps the HeartRate settings to and from the "hr" key.
 */
using Newtonsoft.Json;

namespace Telletro.NetworkApi.TelletroNew.Models
{
    public class UserTypeConfig
    {
        [JsonProperty("hr")] public UserTypeHeartRateConfig HeartRate { get; set; }
    }
}
