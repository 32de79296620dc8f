using System.Collections.Generic;
using System.Net.Http;

namespace Telletro.NetworkApi.Telletro.Configs
{
    /// <summary>
    /// Dev host with no default headers; one HttpClient serves every request.
    /// </summary>
    class DevConfig : IConfig
    {
        public string Host => "https://dev.fitcloud.example";

        public HttpClient HttpClient { get; } = new HttpClient();

        public Dictionary<string, string> Headers => new Dictionary<string, string>();
    }
}
