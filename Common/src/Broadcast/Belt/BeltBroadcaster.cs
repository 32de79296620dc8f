/*
 * Sends belt readings over a transport by copying them into the serializable Belt type and writing
 * its JSON bytes. A BeltBroadcastReceiver reads them from a transport that delivers to the same
 * place.
 */
namespace Common.Broadcast.Belt
{
    public class BeltBroadcaster
    {
        private readonly TransportMethod transportMethod;

        public BeltBroadcaster(TransportMethod transportMethod)
        {
            this.transportMethod = transportMethod;
        }

        public void BroadcastBelt(IBroadcastableBelt broadcastableBelt)
        {
            // The values are copied field by field because only the concrete Belt carries the JSON
            // contract, whatever implementation the caller passes.
            Belt belt = new Belt()
            {
                Calories = broadcastableBelt.Calories,
                BeltNumber = broadcastableBelt.BeltNumber,
                HeartRate = broadcastableBelt.HeartRate,
                EffortPercentage = broadcastableBelt.EffortPercentage,
                Nickname = broadcastableBelt.Nickname,
                ZoneIndex = broadcastableBelt.ZoneIndex,
                UserGuid = broadcastableBelt.UserGuid,
                Meps = broadcastableBelt.Meps
            };

            transportMethod.SendMessage(belt.ToByteArray());
        }
    }
}
