/*
 * Shapes the JSON body of a burst upload: a belt number, the burst time, a site index and the
 * samples under "hrs", each written as {"d": date text, "h": heart rate}.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Telletro.NetworkApi.Telletro.Models
{
    public class BurstUpload
    {
        [JsonProperty("burstTime")]
        public string BurstTime { get; set; }
        [JsonProperty("belt")]
        public int Belt { get; set; }
        [JsonProperty("hrs")]
        public List<BurstUploadSample> Samples { get; set; }
        /// <summary>
        /// Sent under the key "site", not under its C# name.
        /// </summary>
        [JsonProperty("site")]
        public int FacilityIndex { get; set; }
    }

    public class BurstUploadSample
    {
        [JsonProperty("d")]
        public string Date { get; set; }
        [JsonProperty("h")]
        public int HeartRate { get; set; }
    }
}
