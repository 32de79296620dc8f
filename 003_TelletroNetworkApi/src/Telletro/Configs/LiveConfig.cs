using System.Collections.Generic;
using System.Net.Http;

namespace Telletro.NetworkApi.Telletro.Configs
{
    /// <summary>
    /// Live host with no default headers; every read of HttpClient creates a new client.
    /// </summary>
    class LiveConfig : IConfig
    {
        public string Host => "https://fitcloud.example";

        public HttpClient HttpClient => new HttpClient();

        public Dictionary<string, string> Headers => new Dictionary<string, string>();
    }
}
