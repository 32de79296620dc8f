/*
 * Read-only contract for a timer's rest, active and start values.
 */
namespace Common.Broadcast.Timer {
    public interface IBroadcastableTimer {
        int Rest { get; }
        int Active { get; }
        long Start { get; }
    }
}
