using System.Collections.Generic;
using System.Net.Http;

namespace Telletro.NetworkApi.TelletroNew.Configs
{
    class LiveConfig : IConfig
    {
        public string Host => "https://api.service.example";
        /// <summary>
        /// One HttpClient serves every request, so its connections are reused.
        /// </summary>
        public HttpClient HttpClient { get; } = new HttpClient();
        /// <summary>
        /// Each read returns a new empty dictionary, so entries added to it are not kept for the
        /// next read.
        /// </summary>
        public Dictionary<string, string> Headers => new Dictionary<string, string>();
    }
}
