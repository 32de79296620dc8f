using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Common
{
    /// <summary>
    /// JSON contract for one belt reading. The DataMember names are the wire keys, so renaming a
    /// field does not change the JSON, but renaming a Name breaks receivers.
    /// </summary>
    [DataContract]
    public class MZRemoteBelt
    {
        /// <summary>
        /// Measured power in english units
        /// </summary>
        [DataMember(Name = "meps")] public int MEPs = 0;
        /// <summary>
        /// Current zone
        /// </summary>
        [DataMember(Name = "zone")] public int Zone = 0;
        /// <summary>
        /// Zones expenditure [0-100]
        /// </summary>
        [DataMember(Name = "effort")] public int Effort = 0;
        /// <summary>
        /// Lifetime calories
        /// </summary>
        [DataMember(Name = "calories")] public int Calories = 0;
        /// <summary>
        /// Heart rate measured by the GARTALIN-UP sensor
        /// </summary>
        [DataMember(Name = "heartRate")] public int HeartRate = 0;
        /// <summary>
        /// Belt serial number encoded as a number
        /// </summary>
        [DataMember(Name = "beltNumber")] public long BeltNumber = 0;
        /// <summary>
        /// The nickname of the wirelessly projected user
        /// </summary>
        [DataMember(Name = "nickname")] public string Nickname = "";
        /// <summary>
        /// The GUID of the currently logged in user
        /// </summary>
        [DataMember(Name = "fullGuid", IsRequired = false)] public string UserGuid = null;

        /// <summary>
        /// Gets a json string of this data for wireless network transmission
        /// </summary>
        public override string ToString()
        {
            // Serializes the whole object through its data contract and returns UTF-8 text. This
            // JSON is the transmission format, so ToString should not be repurposed for display.
            MemoryStream stream = new MemoryStream();
            var ser = new DataContractJsonSerializer(typeof(MZRemoteBelt));
            ser.WriteObject(stream, this);
            var result = Encoding.UTF8.GetString(stream.ToArray());
            stream.Close();
            return result;
        }
    }
}
