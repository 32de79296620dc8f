/*
 * Decodes each message from the transport into a Timer and hands it to the assigned callback.
 * Construction subscribes to MessageReceived, and finalization unsubscribes.
 */
namespace Common.Broadcast.Timer {
    public class TimerBroadcastReceiver {
        private readonly TransportMethod transportMethod;

        public delegate void TimerReceivedHandler(IBroadcastableTimer timer);

        /// <summary>
        /// This is a public field, so assigning it replaces any earlier callback, and while it is
        /// null, decoded timers are dropped.
        /// </summary>
        public TimerReceivedHandler TimerRecievedHandler;

        public TimerBroadcastReceiver(TransportMethod transportMethod) {
            this.transportMethod = transportMethod;
            this.transportMethod.MessageReceived += new TransportMethod.MessageReceivedEvent(ProcessMessage);
        }

        ~TimerBroadcastReceiver()
        {
            transportMethod.MessageReceived -= new TransportMethod.MessageReceivedEvent(ProcessMessage);
        }

        private void ProcessMessage(byte[] message) {
            var timer = Timer.ReadFromByteArray(message);
            TimerRecievedHandler?.Invoke(timer);
        }
    }
}
