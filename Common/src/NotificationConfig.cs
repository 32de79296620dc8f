/*
 * Holds the user name, password and host for notifications and converts them to and from JSON text
 * kept at a fixed path under the settings folder. FromSettingsString parses that text and
 * ToSettingsString writes it back with the same snake_case keys, while IsValid requires all three
 * values to be non-empty.
 */
using Common.Extensions;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Common
{
    [DataContract]
    public class NotificationConfig
    {
        [DataMember(Name = "user_name")]
        public string UserName { get; set; }

        [DataMember(Name = "password")]
        public string Password { get; set; }

        [DataMember(Name = "host")]
        public string Host { get; set; }

        public bool IsValid
        {
            get
            {
                // For a null string the null-conditional Length gives null, and null > 0 is false,
                // so null and empty values both fail.
                return Host?.Length > 0 && Password?.Length > 0 && UserName?.Length > 0;
            }
        }

        public static readonly string FilePath = Config.SettingsPath + @"\notifications.json";

        public static NotificationConfig FromSettingsString(string json)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(NotificationConfig));
            NotificationConfig result = null;
            try
            {
                json.PerformWithStream(stream =>
                {
                    result = ((NotificationConfig)serializer.ReadObject(stream));
                });
            }
            catch (System.Exception) { }
            // Any exception raised while parsing is swallowed, so callers get null instead of an
            // exception.
            return result;
        }

        public string ToSettingsString()
        {
            var ser = new DataContractJsonSerializer(typeof(NotificationConfig));
            MemoryStream stream = new MemoryStream();
            ser.WriteObject(stream, this);
            var result = Encoding.UTF8.GetString(stream.ToArray());
            stream.Close();
            return result;
        }
    }
}
