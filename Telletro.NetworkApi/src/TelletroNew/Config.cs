/*
 * Acts as the one settings object for the TelletroNew requests, forwarding Host and HttpClient to
 * the active config, LiveConfig until ApplyDevConfig or ApplyLiveConfig swaps in a new instance.
 * It also holds the console licence and GUID; request constructors copy the licence at that
 * moment, so apply a config before building requests. Headers merges the active config's headers
 * with those passed to SetHeaders.
 */
using System.Collections.Generic;
using System.Net.Http;
using Telletro.NetworkApi.TelletroNew.Configs;

namespace Telletro.NetworkApi.TelletroNew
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
                // Extra headers are written into the dictionary the active config returns,
                // replacing any key it already has.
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
