/*
 * Maps the licence-check reply with its optional banner message, and the per-belt biometric
 * entries sent when saving biometrics.
 */
using Newtonsoft.Json;

namespace Telletro.NetworkApi.TelletroNew.Models
{
    public class BannerMessage
    {
        [JsonProperty("level")]
        public BannerMessageLevel Level { get; set; }
        [JsonProperty("message")]
        public string Message { get; set; }
    }

    public class BiometricEntry
    {
        [JsonProperty("belt")]
        public int BeltNumber { get; set; }
        /// <summary>
        /// Sent as "name" and "value", not under the C# names.
        /// </summary>
        [JsonProperty("name")]
        public string BiometricKey { get; set; }
        [JsonProperty("value")]
        public double NewValue { get; set; }
        [JsonProperty("datetime")]
        public string UpdateDate { get; set; }
    }

    public class LicenseInfo
    {
        [JsonProperty("deleted")]
        public bool IsLicenseDeleted { get; set; }
        [JsonProperty("facility")]
        public string FacilityName { get; set; }
        [JsonProperty("unique")]
        public string FacilityCode { get; set; }
        /// <summary>
        /// Left null when the reply has no "message" key.
        /// </summary>
        [JsonProperty("message")]
        public BannerMessage BannerMessage { get; set; }
    }
}
