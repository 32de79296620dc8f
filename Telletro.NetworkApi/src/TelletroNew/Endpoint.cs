/*
 * Names the TelletroNew paths through the implicit string conversion. SaveBiometrics has a {guid}
 * placeholder that Request fills from path arguments, and the other two are used as they stand.
 */
namespace Telletro.NetworkApi.TelletroNew
{
    sealed class Endpoint : IEndpoint
    {
        private readonly string path;
        public string Path { get => path; }

        internal static readonly Endpoint SaveBiometrics = "/console/userlog/v1/{guid}";
        public static readonly Endpoint BeltData = "/console/beltdata/v1";
        internal static readonly Endpoint LicenseValidationCheck = "/console/validate/check/v1";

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
