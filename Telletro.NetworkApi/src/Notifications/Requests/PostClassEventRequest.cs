/*
 * POSTs one notification event as JSON to the class-event path; a successful reply yields a
 * NullResponseBody.
 */
using Telletro.NetworkApi.Notifications.Models;

namespace Telletro.NetworkApi.Notifications.Requests
{
    public class PostClassEventRequest : Request
    {
        public PostClassEventRequest(NotificationEvent notificationEvent) : 
            base(Endpoint.ClassEvent, Method.Post, notificationEvent, new object(), Config.Instance)
        { }
    }
}
