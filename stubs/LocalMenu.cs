// Stand-in for LocalMenu/Daltabex.exe, the menu on the installation's second screen (not part of this project).
// It shows nothing: it connects to the central on 127.0.0.1:2238 as a tablet does and ends when that connection closes.
using System.Net.Sockets;

static class LocalMenuStub
{
    static void Main()
    {
        using (TcpClient central = StubConnection.Connect(2238))
        {
            byte[] buffer = new byte[1024];
            try
            {
                while (central.GetStream().Read(buffer, 0, buffer.Length) > 0)
                {
                }
            }
            catch (System.IO.IOException)
            {
                //The central closed the connection.
            }
        }
    }
}
