/*
 * Moves messages as UDP datagrams on one port. Read mode binds a listener to that port on all
 * local addresses and keeps an asynchronous receive pending, Write mode opens a broadcast-enabled
 * socket, and ReadWrite does both.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace Common.Broadcast
{
    public class UdpTransportMethod : TransportMethod
    {
        private int port;
        private UdpClient udpClient;
        private Socket socket;
        private IPEndPoint sourceEndPoint;

        public UdpTransportMethod(TransportMode mode, int port) : base(mode)
        {
            this.port = port;
            sourceEndPoint = new IPEndPoint(IPAddress.Any, port);

            udpClient = null;
            socket = null;

            if (mode == TransportMode.Read || mode == TransportMode.ReadWrite)
            {
                udpClient = new UdpClient(port);
                udpClient.BeginReceive(ProcessMessage, null);
            }

            if (mode == TransportMode.Write || mode == TransportMode.ReadWrite)
            {
                socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                socket.EnableBroadcast = true;
            }
        }

        public override void SendMessage(byte[] message)
        {
			// Sends to the loopback address on the same port the listener binds, so a ReadWrite
			// instance receives its own messages. In Read mode socket is null and nothing is sent.
			IPAddress broadcast = IPAddress.Parse("127.0.0.1");
			IPEndPoint endPoint = new IPEndPoint(broadcast, port);
            socket?.SendTo(message, endPoint);
        }

        private void ProcessMessage(IAsyncResult result)
        {
            byte[] message = udpClient?.EndReceive(result, ref sourceEndPoint);
            // The next receive is started before handlers run, so datagrams keep being read while
            // the current one is dispatched.
            udpClient.BeginReceive(ProcessMessage, null);
            if (message != null)
            {
                MessageReceived?.Invoke(message);
            }
        }
    }
}
