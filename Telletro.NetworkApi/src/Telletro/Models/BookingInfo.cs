/*
 * Maps the booking-info reply, shaped as {"data":{"bookings":{"booked":[...]},"details":{...}}};
 * the JsonProperty names pin the JSON keys, so renaming a C# field does not change what is read.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Telletro.NetworkApi.Telletro.Models
{
    public class BookingInfo
    {
        [JsonProperty("bookings")]
        public BookingInfoBookingsContainer Bookings;
        [JsonProperty("details")]
        public BookingInfoDetails Details;

        /// <summary>
        /// Mirrors the extra "bookings" object that wraps the list of booked users.
        /// </summary>
        public class BookingInfoBookingsContainer
        {
            [JsonProperty("booked")]
            public List<UserBooking> Booked;
        }
    }

    public class BookingInfoDetails
    {
        [JsonProperty("exclusive")]
        public bool Exclusive;
        [JsonProperty("liveBoardId")]
        public int LiveBoardId;
        [JsonProperty("dateTimeUTC")]
        public long StartTimestamp;
        [JsonProperty("classInstanceGUID")]
        public string ClassInstanceGuid;
        [JsonProperty("liveVideoUrl")]
        public string LiveVideoUrl;
    }

    public class BookingInfoRequestResponse
    {
        [JsonProperty("data")]
        public BookingInfo Data;
    }
}
