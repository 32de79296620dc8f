/*
 * Sends a bodyless GET to the connection-test path through the notification config.
 */
namespace Telletro.NetworkApi.Notifications.Requests
{
    public class ConnectionTestRequest : Request
    {
        public ConnectionTestRequest() : 
            base(Endpoint.ConnectionTest, Method.Get, new { }, new { }, Config.Instance)
        { }
    }
}
