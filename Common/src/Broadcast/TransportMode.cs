/*
 * Lists whether a transport reads, writes or does both.
 */
namespace Common.Broadcast {
    public enum TransportMode
    {
        Read,
        Write,
        ReadWrite,
    }
}
