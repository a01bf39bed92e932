/*
 * Answers discovery probes: a background thread waits on UDP port 2235 and replies with the single
 * byte 24 to any datagram whose first byte is 24, ignoring all others. Socket errors are swallowed
 * and the loop keeps listening.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Daltabex
{
    class UDPServerBeacon
    {
        /// <summary>
        /// Bound when the class is first used, so a port already in use makes Start fail with a
        /// type initialization error.
        /// </summary>
        private static UdpClient Server = new UdpClient(2235);

        private static byte[] ResponseData = new byte[] {24};

        private static Thread BeaconThread = new Thread(new ThreadStart(Beacon));

        public static void Start()
        {
            BeaconThread.IsBackground = true;
            BeaconThread.Start();
        }
        public static void Beacon()
        {
            while (true)
            {
                var RemoteIpEndPoint = new IPEndPoint(IPAddress.Any, 0);
                try
                {
                    // Blocks until a message returns on this socket from a remote host.
                    byte[] receiveBytes = Server.Receive(ref RemoteIpEndPoint);

                    if (receiveBytes.Length > 0 && receiveBytes[0] == 24)
                    {
                        Server.Send(ResponseData, ResponseData.Length, RemoteIpEndPoint);
                    }
                }
                catch (SocketException)
                {
                }
            }
        }
    }
}
