/*
 * Exposes the host, shared HttpClient and header map for one environment configuration.
 */
using System.Collections.Generic;
using System.Net.Http;

namespace Telletro.NetworkApi
{
    public interface IConfig
    {
        string Host { get; }
        HttpClient HttpClient { get; }
        Dictionary<string, string> Headers { get; }
    }
}
