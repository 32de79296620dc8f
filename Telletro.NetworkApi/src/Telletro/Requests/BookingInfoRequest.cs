/*
 * GETs booking info with query keys schedGUID, console and dateTime, the console value copied from
 * Config.Instance.ConsoleLicense when the request is built.
 */
using Telletro.NetworkApi.Telletro.Models;

namespace Telletro.NetworkApi.Telletro.Requests
{
    public class BookingInfoRequest : Request<BookingInfoRequestResponse>
    {
        public BookingInfoRequest(string schedGUID, string dateTime) :
            base(Endpoint.BookingInfo, Method.Get, new { }, new
            {
                schedGUID = schedGUID,
                console = Config.Instance.ConsoleLicense,
                dateTime = dateTime
            }, Config.Instance)
        { }
    }
}
