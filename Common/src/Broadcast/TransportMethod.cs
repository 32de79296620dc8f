/*
 * Defines the byte-level channel the belt code uses: subclasses send raw messages and invoke
 * MessageReceived with each message that arrives.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;

namespace Common.Broadcast
{
    public abstract class TransportMethod
    {
        public delegate void MessageReceivedEvent(byte[] message);
        public MessageReceivedEvent MessageReceived;
        private TransportMode mode;

        public TransportMethod(TransportMode mode)
        {
            this.mode = mode;
        }

        public abstract void SendMessage(byte[] message);
    }
}
