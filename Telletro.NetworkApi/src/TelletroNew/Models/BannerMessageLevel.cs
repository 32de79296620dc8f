/*
 * Two banner severities with explicit values; Info, being 0, is the default.
 */
namespace Telletro.NetworkApi.TelletroNew.Models
{
    public enum BannerMessageLevel
    {
        Info = 0,
        Warning = 1
    }
}
