/*
 * POSTs a BurstUpload as JSON; the reply is parsed only into a general object.
 */
using Telletro.NetworkApi.Telletro.Models;

namespace Telletro.NetworkApi.Telletro.Requests
{
    public class BurstUploadRequest : Request<object>
    {
        public BurstUploadRequest(BurstUpload body) :
            base(Endpoint.BurstUpload, Method.Post, body, new { }, Config.Instance)
        { }
    }
}
