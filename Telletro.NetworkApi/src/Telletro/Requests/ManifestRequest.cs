/*
 * GETs the manifest, sending the console licence and GUID as query keys console and guid, both
 * copied from Config.Instance at construction.
 */
using Telletro.NetworkApi.Telletro.Models;

namespace Telletro.NetworkApi.Telletro.Requests
{
    public class ManifestRequest : Request<Manifest>
    {
        public ManifestRequest() :
            base(Endpoint.Manifest, Method.Get, new { }, new
            {
                console = Config.Instance.ConsoleLicense,
                guid = Config.Instance.ConsoleGuid
            }, Config.Instance)
        { }
    }
}
