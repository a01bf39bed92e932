// Shared by the stand-ins in this folder: connects to the central on this machine, retrying while it is not yet listening.
using System.Net.Sockets;
using System.Threading;

static class StubConnection
{
    public static TcpClient Connect(int port)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                return new TcpClient("127.0.0.1", port);
            }
            catch (SocketException) when (attempt < 150)
            {
                Thread.Sleep(200);
            }
        }
    }
}
