/*
 * Three HTTP verbs numbered implicitly from zero, so default(Method) is Get.
 */
namespace Telletro.NetworkApi
{
    public enum Method
    {
        Get,
        Post,
        Put
    }
}
