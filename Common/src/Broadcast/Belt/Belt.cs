/*
 * Carries one belt's workout readings as a JSON object with short key names, converting it to
 * bytes for sending and back to an object on receipt. The broadcaster and the receiver both go
 * through these two methods, so the DataMember names here are the wire format.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Common.Broadcast.Belt
{
    [DataContract]
    class Belt : IBroadcastableBelt
    {
        [DataMember(Name = "calories")]
        public int Calories { get; set; }

        [DataMember(Name = "heartRate")]
        public int HeartRate { get; set; }

        [DataMember(Name = "beltNumber")]
        public int BeltNumber { get; set; }

        [DataMember(Name = "effort")]
        public int EffortPercentage { get; set; }

        [DataMember(Name = "nickname")]
        public string Nickname { get; set; }

        [DataMember(Name = "zone")]
        public int ZoneIndex { get; set; }

        [DataMember(Name = "fullGuid")]
        public string UserGuid { get; set; }

        [DataMember(Name = "meps")]
        public int Meps { get; set; }

        /// <summary>
        /// Parses the JSON that ToByteArray produces. Keys missing from the JSON leave their
        /// properties at default values, and input that is not valid JSON throws.
        /// </summary>
        internal static Belt ReadFromByteArray(byte[] data)
        {
            MemoryStream mem = new MemoryStream(data);
            Belt belt = new DataContractJsonSerializer(typeof(Belt)).ReadObject(mem) as Belt;
            mem.Close();
            return belt;
        }

        /// <summary>
        /// Every DataMember property is written, including null strings.
        /// </summary>
        internal byte[] ToByteArray()
        {
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(Belt));
            MemoryStream mem = new MemoryStream();
            ser.WriteObject(mem, this);
            mem.Seek(0, SeekOrigin.Begin);
            byte[] bytes = mem.ToArray();
            mem.Close();
            return bytes;
        }
    }
}
