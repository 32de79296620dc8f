/*
 * POSTs the entries as a JSON array to SaveBiometrics, filling its {guid} placeholder with
 * ConsoleLicense; for licence "L1" the path is /console/userlog/v1/L1.
 */
using Telletro.NetworkApi.TelletroNew.Models;

namespace Telletro.NetworkApi.TelletroNew.Requests
{
    public class SaveBiometricsRequest : Request
    {
        public SaveBiometricsRequest(SaveBiometricsRequestBody requestBody) :
            base(Endpoint.SaveBiometrics, Method.Post, requestBody, new { }, new
            {
                guid = Config.Instance.ConsoleLicense
            }, Config.Instance)
        { }
    }
}
