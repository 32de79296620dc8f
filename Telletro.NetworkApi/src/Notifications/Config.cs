/*
 * Holds the one set of connection settings shared by the notification requests. Configure stores
 * the host and a Basic Authorization value built from a username and password, and UnConfigure
 * clears both; requests read Host, HttpClient and Headers from Instance only when they are
 * fetched.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;


namespace Telletro.NetworkApi.Notifications
{
    public class Config : IConfig
    {
        public bool IsConfigured { get; set; }
        public string Host { get; set; }

        /// <summary>
        /// One client serves every request, so its connections are reused.
        /// </summary>
        public HttpClient HttpClient { get; } = new HttpClient();

        public Dictionary<string, string> Headers => new Dictionary<string, string>()
        { { "Authorization", this.authorization } };

        public static readonly Config Instance = new Config();
        private string authorization;

        private Config() { }

        public void Configure(string host, string username, string password)
        {
            Host = host;
            string authPair = username + ":" + password;
            // With username "a" and password "b", the pair "a:b" encodes to "YTpi".
            string base64Encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(authPair));
            // The header value is "Basic " followed by the base64 of "username:password".
            this.authorization = "Basic " + base64Encoded;
            this.IsConfigured = true;
        }

        public void UnConfigure()
        {
            // An empty Host makes new Uri throw inside Request.CreateUri, so fetches return
            // MalformedRequest until Configure runs again.
            Host = "";
            this.authorization = "";
            this.IsConfigured = false;
        }
    }
}
