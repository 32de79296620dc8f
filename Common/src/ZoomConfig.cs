/*
 * Stores a client ID and secret as JSON under the settings folder and builds a signed HS256 JSON
 * Web Token from them. The token's header and payload are serialized with Json.NET. The config
 * itself uses DataContractJsonSerializer with snake_case keys, and FromSettingsString returns null
 * when parsing fails. AuthenticationJwt passes ClientSecret to Encoding.UTF8.GetBytes, which
 * throws on null, so IsValid should hold before the token is read.
 */
using Common.Extensions;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Windows;

namespace Common
{
    internal class JwtHeader
    {
        [JsonProperty("alg")] public string Algorithm { get; set; }
        [JsonProperty("typ")] public string Type { get; set; }
    }

    /// <summary>
    /// sdkKey and appKey both carry ClientId, and iat, exp and tokenExp are whole seconds since the
    /// Unix epoch.
    /// </summary>
    internal class JwtPayload
    {
        [JsonProperty("sdkKey")] public string SdkKey { get; set; }
        [JsonProperty("appKey")] public string AppKey { get; set; }
        [JsonProperty("iat")] public long IssuedAt { get; set; }
        [JsonProperty("exp")] public long Expiration { get; set; }
        [JsonProperty("tokenExp")] public long TokenExpiration { get; set; }
    }

    [DataContract]
    public class ZoomConfig
    {
        [DataMember(Name = "client_id")]
        public string ClientId { get; set; }

        [DataMember(Name = "client_secret")]
        public string ClientSecret { get; set; }

        public bool IsValid
        {
            get
            {
                return ClientId?.Length > 0 && ClientSecret?.Length > 0;
            }
        }

        public string AuthenticationJwt
        {
            get
            {
                // The epoch is truncated to whole seconds, and the expiration adds 172800 s, which
                // is 48 hours. For example, an epoch of 1000 gives exp and tokenExp of 173800.
                DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                var epoch = (int)((DateTime.UtcNow - UnixEpoch).TotalSeconds);
                var expiration = epoch + 172800;

                JwtHeader header = new JwtHeader()
                {
                    Algorithm = "HS256",
                    Type = "JWT"
                };
                JwtPayload payload = new JwtPayload()
                {
                    SdkKey = ClientId,
                    AppKey = ClientId,
                    IssuedAt = epoch,
                    Expiration = expiration,
                    TokenExpiration = expiration
                };

                // Token layout is base64url(header) "." base64url(payload) "." base64url(HMAC-SHA256
                // of the first two parts, keyed with ClientSecret), each without padding.
                string base64Header = Base64Url(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(header)));
                string base64Payload = Base64Url(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(payload)));
                string headerAndPayloadBase64 = base64Header + "." + base64Payload;

                byte[] data = Encoding.UTF8.GetBytes(headerAndPayloadBase64);
                byte[] key = Encoding.UTF8.GetBytes(ClientSecret);

                string headerAndPayloadHMac = null;
                using (HMACSHA256 hmac = new HMACSHA256(key))
                {
                    // The signature covers the UTF-8 bytes of the two encoded parts joined by the
                    // dot, not the raw JSON.
                    byte[] hash = hmac.ComputeHash(data);
                    headerAndPayloadHMac = Base64Url(hash);
                }
                // Each read builds a fresh token with new timestamps, so two reads seconds apart
                // can differ.
                return headerAndPayloadBase64 + "." + headerAndPayloadHMac;
            }
        }

        private static string Base64Url(byte[] bytes)
        {
            // Turns standard Base64 into its URL-safe form. For example, "ab+/cw==" becomes
            // "ab-_cw".
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static readonly string FilePath = Config.SettingsPath + @"\zoom.json";

        public static ZoomConfig FromSettingsString(string json)
        {
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(ZoomConfig));
            ZoomConfig result = null;
            try
            {
                json.PerformWithStream(stream =>
                {
                    result = ((ZoomConfig)serializer.ReadObject(stream));
                });
            }
            catch (System.Exception) { }
            // A successful parse can still leave a property null when its key is absent, so
            // IsValid should be checked as well as the null result.
            return result;
        }

        /// <summary>
        /// Writes client_id and client_secret, the same keys FromSettingsString reads back.
        /// </summary>
        public string ToSettingsString()
        {
            var ser = new DataContractJsonSerializer(typeof(ZoomConfig));
            MemoryStream stream = new MemoryStream();
            ser.WriteObject(stream, this);
            var result = Encoding.UTF8.GetString(stream.ToArray());
            stream.Close();
            return result;
        }
    }
}
