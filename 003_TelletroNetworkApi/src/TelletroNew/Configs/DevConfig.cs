using System.Collections.Generic;
using System.Net.Http;

namespace Telletro.NetworkApi.TelletroNew.Configs
{
    class DevConfig : IConfig
    {
        public string Host => "https://dev-api.service.example";
        /// <summary>
        /// Each read of this property builds a new HttpClient, so callers get a separate instance
        /// every time.
        /// </summary>
        public HttpClient HttpClient => new HttpClient();
        /// <summary>
        /// Each read returns a new empty dictionary, so entries added to it are not kept for the
        /// next read.
        /// </summary>
        public Dictionary<string, string> Headers => new Dictionary<string, string>();
    }
}
