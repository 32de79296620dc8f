/*
 * Carries timer values as JSON bytes. ToByteArray writes the rest, active and start properties
 * under those lowercase keys, and ReadFromByteArray rebuilds a Timer from such bytes.
 */
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;

namespace Common.Broadcast.Timer
{
    [DataContract]
    internal class Timer : IBroadcastableTimer
    {
        [DataMember(Name = "rest")]
        public int Rest { get; set; }

        [DataMember(Name = "active")]
        public int Active { get; set; }

        [DataMember(Name = "start")]
        public long Start { get; set; }

        /// <summary>
        /// Throws on bytes that are not valid JSON for this contract, while keys missing from the
        /// JSON leave their properties at zero.
        /// </summary>
        internal static Timer ReadFromByteArray(byte[] data)
        {
            var stream = new MemoryStream(data);
            var timer = new DataContractJsonSerializer(typeof(Timer)).ReadObject(stream) as Timer;
            stream.Close();
            return timer;
        }

        internal byte[] ToByteArray()
        {
            var ser = new DataContractJsonSerializer(typeof(Timer));
            var stream = new MemoryStream();
            ser.WriteObject(stream, this);
            stream.Seek(0, SeekOrigin.Begin);
            var data = stream.ToArray();
            stream.Close();
            return data;
        }
    }
}
