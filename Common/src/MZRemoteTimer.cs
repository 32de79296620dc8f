using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Common
{
    /// <summary>
    /// JSON contract for the interval timer state, keyed "rest", "active" and "start".
    /// </summary>
    [DataContract]
    public class MZRemoteTimer
    {
        /// <summary>
        /// Time spent in rest
        /// </summary>
        [DataMember(Name = "rest")] public int Rest = 0;
        /// <summary>
        /// Time spent doing effort
        /// </summary>
        [DataMember(Name = "active")] public int Active = 0;
        /// <summary>
        /// When the remote was started in milliseconds
        /// </summary>
        [DataMember(Name = "start")] public long Start = 0;

        /// <summary>
        /// Gets a json string of this data for wireless network transmission
        /// </summary>
        public override string ToString()
        {
            // Same serialization pattern as the belt types. The output string is the wire payload.
            MemoryStream stream = new MemoryStream();
            var ser = new DataContractJsonSerializer(typeof(MZRemoteTimer));
            ser.WriteObject(stream, this);
            var result = Encoding.UTF8.GetString(stream.ToArray());
            stream.Close();
            return result;
        }
    }
}
