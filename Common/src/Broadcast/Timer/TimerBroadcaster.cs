/*
 * Sends timer values over a transport as the JSON bytes that TimerBroadcastReceiver decodes.
 */
namespace Common.Broadcast.Timer {
    public class TimerBroadcaster {

        private readonly TransportMethod transportMethod;

        public TimerBroadcaster(TransportMethod transportMethod) {
            this.transportMethod = transportMethod;
        }

        public void BroadcastTimer(IBroadcastableTimer broadcastableTimer)
        {
            // Copying into the internal Timer lets any IBroadcastableTimer implementation
            // serialize with the same keys.
            var timer = new Timer
            {
                Start = broadcastableTimer.Start, Active = broadcastableTimer.Active, Rest = broadcastableTimer.Rest
            };
            transportMethod.SendMessage(timer.ToByteArray());
        }
        
    }
}
