/*
 * Turns raw messages from a transport into belt objects and hands each one to the
 * BeltRecievedHandler delegate. It stays subscribed to the transport from construction until
 * finalization.
 */
namespace Common.Broadcast.Belt
{
    public class BeltBroadcastReceiver
    {
        public delegate void BeltReceivedHandler(IBroadcastableBelt belt);
        
        private readonly TransportMethod transportMethod;
        public BeltReceivedHandler BeltRecievedHandler;

        public BeltBroadcastReceiver(TransportMethod transportMethod)
        {
            this.transportMethod = transportMethod;
            this.transportMethod.MessageReceived += ProcessMessage;
        }

        ~BeltBroadcastReceiver()
        {
            transportMethod.MessageReceived -= ProcessMessage;
        }

        /// <summary>
        /// A message that is not valid belt JSON throws here, back into whatever invoked
        /// MessageReceived.
        /// </summary>
        private void ProcessMessage(byte[] message)
        {
            Belt belt = Belt.ReadFromByteArray(message);
            BeltRecievedHandler?.Invoke(belt);
        }
    }
}
