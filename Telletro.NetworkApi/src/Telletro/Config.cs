/*
 * Acts as the one settings object for the Telletro requests, forwarding Host and HttpClient to
 * whichever of LiveConfig or DevConfig is active and holding the console licence and GUID. Live is
 * active until ApplyDevConfig or ApplyLiveConfig runs, and each call builds a new config object
 * and thus a new HttpClient. Apply one before building requests, since their constructors copy
 * ConsoleLicense and ConsoleGuid into the query at that moment.
 */
using System.Collections.Generic;
using System.Net.Http;
using Telletro.NetworkApi.Telletro.Configs;

namespace Telletro.NetworkApi.Telletro
{
    public class Config : IConfig
    {
        public static readonly Config Instance = new Config();
        private IConfig activeConfig = new LiveConfig();

        public string ConsoleGuid { get => consoleGuid; }
        public string ConsoleLicense { get => consoleLicense; }

        public string Host { get => activeConfig.Host; }
        public HttpClient HttpClient { get => activeConfig.HttpClient; }

        public Dictionary<string, string> Headers
        {
            get
            {
                // The active config returns a new empty dictionary on each read, so the extra
                // headers are copied into it, and a same-named key is overwritten.
                var activeHeaders = activeConfig.Headers;
                foreach (var header in additionalHeaders)
                {
                    activeHeaders[header.Key] = header.Value;
                }
                return activeHeaders;
            }
        }

        private Dictionary<string, string> additionalHeaders = new Dictionary<string, string>();

        private string consoleGuid = "";
        private string consoleLicense = "";

        private Config() { }

        public void ApplyDevConfig(string consoleLicense, string consoleGuid)
        {
            this.consoleLicense = consoleLicense;
            this.consoleGuid = consoleGuid;
            this.activeConfig = new DevConfig();
        }

        public void ApplyLiveConfig(string consoleLicense, string consoleGuid)
        {
            this.consoleLicense = consoleLicense;
            this.consoleGuid = consoleGuid;
            this.activeConfig = new LiveConfig();
        }

        public void SetHeaders(Dictionary<string, string> headers)
        {
            // Stores the caller's dictionary itself, so later changes to it show up in Headers.
            this.additionalHeaders = headers;
        }
    }
}
