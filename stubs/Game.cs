// Stand-in for a game under Games/, the sensor debug tool (Games/DebugTool) and CallibrationAid/CallibrationAid.exe
// (Unity programs, not part of this project). It shows nothing: it connects to the central on 127.0.0.1:2237,
// sends GameReady, prints each language it is sent and ends when its connection closes or it is killed.
using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using Daltabex;

static class GameStub
{
    static void Main()
    {
        using (TcpClient central = StubConnection.Connect(2237))
        {
            Stream stream = central.GetStream();
            BinaryReader reader = new BinaryReader(stream);
            string me = Assembly.GetEntryAssembly().Location;

            stream.WriteByte((byte)GameCommand.GameReady);

            try
            {
                while (true)
                {
                    if ((GameCommand)reader.ReadByte() == GameCommand.SendLanguage)
                    {
                        Console.WriteLine(me + ": language " + new string(reader.ReadChars(2)));
                    }
                }
            }
            catch (IOException)
            {
                //The central closed the connection.
            }
        }
    }
}
