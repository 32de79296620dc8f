/*
 * GETs the licence check with the console licence and software version as query keys console and
 * softwareVersion; the reply parses into LicenseInfo.
 */
using Telletro.NetworkApi.TelletroNew.Models;

namespace Telletro.NetworkApi.TelletroNew.Requests
{
    public class LicenseCheckRequest : Request<LicenseInfo>
    {
        public LicenseCheckRequest(string softwareVersion) :
            base(Endpoint.LicenseValidationCheck, Method.Get, new { }, new
            {
                console = Config.Instance.ConsoleLicense,
                softwareVersion = softwareVersion
            }, Config.Instance)
        { }
    }
}
