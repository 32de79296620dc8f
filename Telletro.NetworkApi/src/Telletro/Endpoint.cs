/*
 * Names the three Telletro paths; the implicit string conversion lets each static field be set
 * from a literal, and the private constructor leaves that conversion as the only way to make one.
 * None holds a placeholder, so path arguments never change them.
 */
namespace Telletro.NetworkApi.Telletro
{
    sealed class Endpoint : IEndpoint
    {
        private readonly string path;
        public string Path { get => path; }

        public static readonly Endpoint BookingInfo = "api/v1/console/classes/bookinginfo/";
        public static readonly Endpoint BurstUpload = "api/v1/console/hrupload/burst/";
        public static readonly Endpoint Manifest = "download/manifest_alpha.php";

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
