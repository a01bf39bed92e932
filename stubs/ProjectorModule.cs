// Stand-in for BeamerModule/ProjectorModule.exe, the module that drives the projector (not part of this project).
// It drives no projector: it connects to the central on 127.0.0.1:2240, keeps power and input, answers each command byte
// (1 done or power on, 0 power off, 2 not supported: this projector has no motorised lens) and ends when its connection closes.
using System;
using System.IO;
using System.Net.Sockets;
using Daltabex;

static class ProjectorModuleStub
{
    static void Main()
    {
        using (TcpClient central = StubConnection.Connect(2240))
        {
            Stream stream = central.GetStream();
            bool power = false;
            BeamerCommand input = BeamerCommand.SetInputHDMI1;
            int read;

            try
            {
                while ((read = stream.ReadByte()) >= 0)
                {
                    BeamerCommand command = (BeamerCommand)read;
                    byte answer = 1;

                    switch (command)
                    {
                        case BeamerCommand.PowerOn:
                            power = true;
                            break;
                        case BeamerCommand.PowerOff:
                            power = false;
                            break;
                        case BeamerCommand.PowerQuery:
                            answer = (byte)(power ? 1 : 0);
                            break;
                        case BeamerCommand.SetInputHDMI1:
                        case BeamerCommand.SetInputHDMI2:
                            input = command;
                            break;
                        case BeamerCommand.FocusIn:
                        case BeamerCommand.FocusOut:
                        case BeamerCommand.ZoomIn:
                        case BeamerCommand.ZoomOut:
                            answer = 2;
                            break;
                    }

                    Console.WriteLine("Projector module: " + command + ", power " + (power ? "on" : "off") + ", input " + input);
                    stream.WriteByte(answer);
                }
            }
            catch (IOException)
            {
                //The central closed the connection.
            }
        }
    }
}
