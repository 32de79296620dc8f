/*
 * Wraps a notification endpoint path; the implicit string conversion lets each static field be set
 * from a literal, and the private constructor leaves that conversion as the only way to make one.
 */
namespace Telletro.NetworkApi.Notifications
{
    sealed class Endpoint : IEndpoint
    {
        private readonly string path;
        public string Path { get => path; }

        internal static readonly Endpoint ConnectionTest = "/software/connection_test";
        internal static readonly Endpoint ClassEvent = "/software/events/class";

        private Endpoint(string path)
        {
            this.path = path;
        }

        public static implicit operator Endpoint(string path)
        {
            return new Endpoint(path);
        }
    }
}
