/*
 * Read-only contract for one belt's live readings and its wearer's identity, as exposed for
 * broadcasting.
 */
namespace Common.Broadcast.Belt {
    public interface IBroadcastableBelt {
        int Calories { get; }
        int HeartRate { get; }
        int BeltNumber { get; }
        int EffortPercentage { get; }
        string Nickname { get; }
        int ZoneIndex { get; }
        string UserGuid { get; }
        int Meps { get; }
    }
}
