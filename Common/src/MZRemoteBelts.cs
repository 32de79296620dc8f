/*
 * Serializes the whole list of belt readings into one JSON array string for network transmission,
 * writing each element with the belt type's own data-member names. An empty list yields an empty
 * JSON array.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Common
{
    [CollectionDataContract]
    public class MZRemoteBelts : List<MZRemoteBelt>
    {
        /// <summary>
        /// Gets a json string of this data for wireless network transmission
        /// </summary>
        public override string ToString()
        {
            MemoryStream stream = new MemoryStream();
            var ser = new DataContractJsonSerializer(typeof(MZRemoteBelts));
            ser.WriteObject(stream, this);
            var result = Encoding.UTF8.GetString(stream.ToArray());
            stream.Close();
            return result;
        }
    }
}
