/*
 * GETs one belt's data, sending the console licence and belt number as query keys console and
 * beltNumber.
 */
using Telletro.NetworkApi.TelletroNew.Models;

namespace Telletro.NetworkApi.TelletroNew.Requests
{
    public class BeltDataRequest : Request<BeltData>
    {
        public BeltDataRequest(int beltNumber) :
            base(Endpoint.BeltData, Method.Get, new { }, new
            {
                console = Config.Instance.ConsoleLicense,
                beltNumber = beltNumber
            }, Config.Instance)
        { }
    }
}
