/*
 * Keeps an in-process registry of transports keyed by string, where sending invokes
 * MessageReceived immediately on the same object. A broadcaster and a receiver that fetch the same
 * identifier therefore exchange messages without any network.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Common.Broadcast
{
    public class DirectTransportMethod : TransportMethod
    {
        private static readonly ConcurrentDictionary<string, DirectTransportMethod> Instances = new ConcurrentDictionary<string, DirectTransportMethod>();

        private DirectTransportMethod(TransportMode mode) : base(mode)
        {

        }

        public override void SendMessage(byte[] message)
        {
            // Every subscribed handler runs synchronously on the sender's thread before this
            // returns.
            MessageReceived?.Invoke(message);
        }

        public static DirectTransportMethod GetInstance(string identifier)
        {
            DirectTransportMethod result;
            if (Instances.TryGetValue(identifier, out result))
            {
                return result;
            }

            DirectTransportMethod method = new DirectTransportMethod(TransportMode.ReadWrite);
            Instances.TryAdd(identifier, method);
            return method;
        }
    }
}
