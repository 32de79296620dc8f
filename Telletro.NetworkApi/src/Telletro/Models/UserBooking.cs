/*
 * Maps one booked user; a missing or null "group" leaves AssignedGroup null.
 */
using Newtonsoft.Json;

namespace Telletro.NetworkApi.Telletro.Models
{
    public class UserBooking
    {
        [JsonProperty("usrGUID")]
        public string UserGuid;
        [JsonProperty("device")]
        public long DeviceId;
        [JsonProperty("group")]
        public int? AssignedGroup;
    }
}
