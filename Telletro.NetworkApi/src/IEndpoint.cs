/*
 * Endpoints expose a single read-only path string and nothing else.
 */
using System.Net.Http;

namespace Telletro.NetworkApi
{
    public interface IEndpoint
    {
        string Path { get; }
    }
}
