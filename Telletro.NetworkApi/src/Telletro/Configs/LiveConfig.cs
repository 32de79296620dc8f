using System.Collections.Generic;
using System.Net.Http;

namespace Telletro.NetworkApi.Telletro.Configs
{
    /// <summary>
    /// Live host with no default headers; one HttpClient serves every request.
    /// </summary>
    class LiveConfig : IConfig
    {
        public string Host => "https://fitcloud.example";

        public HttpClient HttpClient { get; } = new HttpClient();

        public Dictionary<string, string> Headers => new Dictionary<string, string>();
    }
}
