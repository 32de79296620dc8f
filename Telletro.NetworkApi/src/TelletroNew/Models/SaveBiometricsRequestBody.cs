/*
 * A list of BiometricEntry items, serialized as a plain JSON array.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Telletro.NetworkApi.TelletroNew.Models
{
    public class SaveBiometricsRequestBody : List<BiometricEntry>
    {
        public SaveBiometricsRequestBody() { }
    }
}
