// Stand-in for DetectionSoftware/InteractiveSurfaceDetectionSoftware.exe, the Kinect detection software (not part of this project).
// It reads no sensor: it connects to the central on 127.0.0.1:2236, keeps what it is sent and answers from what it keeps.
// It ends when its connection closes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Daltabex;

static class DetectionSoftwareStub
{
    static Stream _Central;

    static void Main()
    {
        using (TcpClient central = StubConnection.Connect(2236))
        {
            _Central = central.GetStream();
            BinaryReader reader = new BinaryReader(_Central);

#pragma warning disable 219 //the half size is kept, though no command asks for it
            byte filter = 0, size = 0, distance = 0, halfSize = 0, state = 0;
#pragma warning restore 219
            short offset = 0;
            byte[] corners = new byte[32];
            bool calibrated = false;

            byte[] text = Encoding.ASCII.GetBytes("Detection software stand-in connected");
            Send(new byte[] { 2, (byte)text.Length }, text);

            try
            {
                while (true)
                {
                    DetectionCommand command = (DetectionCommand)reader.ReadByte();
                    byte[] answer = { 3, (byte)command };

                    switch (command)
                    {
                        case DetectionCommand.Callibrate:
                            corners = reader.ReadBytes(32);
                            calibrated = true;
                            Send(new byte[] { 4, 1 });
                            break;
                        case DetectionCommand.CheckPlayAreaStatus:
                            Send(new byte[] { 4, (byte)(calibrated ? 1 : 0) });
                            break;
                        case DetectionCommand.GetPlayArea:
                            Send(answer, corners);
                            break;
                        case DetectionCommand.DepthReset:
                            Send(answer);
                            break;
                        case DetectionCommand.SetSettings:
                            filter = reader.ReadByte();
                            size = reader.ReadByte();
                            break;
                        case DetectionCommand.GetSettings:
                            Send(answer, new byte[] { filter, size });
                            break;
                        case DetectionCommand.SetDistance:
                            distance = (byte)reader.ReadInt16();
                            break;
                        case DetectionCommand.GetDistance:
                            Send(answer, new byte[] { distance });
                            break;
                        case DetectionCommand.SetOffset:
                            offset = reader.ReadInt16();
                            break;
                        case DetectionCommand.GetOffset:
                            Send(answer, BitConverter.GetBytes(offset));
                            break;
                        case DetectionCommand.HalfSendSize:
                            halfSize = reader.ReadByte();
                            break;
                        case DetectionCommand.SetState:
                            state = reader.ReadByte();
                            break;
                        case DetectionCommand.GetState:
                            Send(new byte[] { 5, state });
                            break;
                    }
                }
            }
            catch (IOException)
            {
                //The central closed the connection.
            }
        }
    }

    //The central reads one message per receive, so each answer goes on its own.
    static void Send(params byte[][] parts)
    {
        List<byte> message = new List<byte>();
        foreach (byte[] part in parts)
        {
            message.AddRange(part);
        }

        _Central.Write(message.ToArray(), 0, message.Count);
        Thread.Sleep(100);
    }
}
