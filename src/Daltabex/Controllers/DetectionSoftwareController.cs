/*
 * Starts the external detection program, accepts its connection on loopback port 2236 and
 * exchanges binary messages with it, each tagged by its first byte. Outgoing commands are a
 * command byte followed by fixed-width payloads, sent fire-and-forget. Incoming reads are decoded
 * in RecieveMessageFromDetectionSoftware and forwarded to DaltabexCentralController, with command
 * replies routed through ProcessCommandFeedback. An empty read or a socket error on a disconnected
 * client leads to LostConnection, which reports the system not ready, restarts the program if it
 * has exited and waits for a new client. A 15-second Check loop restarts the program until a first
 * connection arrives, and Dispose sets _Disposed so late callbacks stay quiet.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows;

namespace Daltabex
{
    class DetectionSoftwareController : IDisposable
    {
        /// <summary>
        /// The listener starts before the program is launched, so a connection attempt made right
        /// after startup finds the port open; Check first runs 15000 ms later on a thread-pool
        /// thread.
        /// </summary>
        public DetectionSoftwareController()
        {
            ListenForDetectionSoftware();
            BootDetectionSoftware();

            System.Threading.Tasks.Task.Delay(15000).ContinueWith(t => Check());
        }

        /// <summary>
        /// Handle of the launched program; it stays null if the executable could not be started and
        /// is replaced on each restart.
        /// </summary>
        Process _DetectionSoftware;
        TcpListener _Listener;
        /// <summary>
        /// Set by each accepted client and never reset to null, so a later accept simply replaces
        /// it.
        /// </summary>
        TcpClient _DetectionSoftwareInterface;
        /// <summary>
        /// Written first in Dispose and read by socket callbacks on other threads, hence volatile.
        /// </summary>
        volatile bool _Disposed;

        void ListenForDetectionSoftware()
        {
            // Only connections from the local machine are accepted.
            _Listener = new TcpListener(IPAddress.Loopback, 2236);
            _Listener.Start();

            _Listener.BeginAcceptTcpClient(ConnectWithKinectDetectionSoftware, _Listener);
        }

        void BootDetectionSoftware()
        {
            // The executable path is the root, a directory separator, then the configured program
            // name.
            ProcessStartInfo startInfo = new ProcessStartInfo(PathContainer.Root + Path.DirectorySeparatorChar + PathContainer.Instance.DetectionSoftware);

            // Test setups keep the window reachable as minimized; otherwise it starts hidden.
            if (PathContainer.Instance.IsTestSetup)
                startInfo.WindowStyle = ProcessWindowStyle.Minimized;
            else
                startInfo.WindowStyle = ProcessWindowStyle.Hidden;

            try
            {
                _DetectionSoftware = Process.Start(startInfo);
            }
            catch(System.ComponentModel.Win32Exception ex)
            {
                // _DetectionSoftware keeps its previous value here, null or an exited process, so
                // the next Check tries again.
                DaltabexCentralController.Instance.LogIssue("ERROR: Detection software not found.", MessageType.Error);
            }
        }

        void Check()
        {
            // Repeats every 15000 ms while no client has connected; because the interface field is
            // never cleared, the loop ends for good after the first connection. A program that is
            // still running is not restarted, only given more time.
            if (_DetectionSoftwareInterface == null)
            {
                DaltabexCentralController.Instance.LogIssue("Failed to start Detection Software, retrying.", MessageType.Warning);

                if (_DetectionSoftware == null ||  _DetectionSoftware.HasExited)
                    BootDetectionSoftware();

                System.Threading.Tasks.Task.Delay(15000).ContinueWith(t => Check());
            }
        }

        void ConnectWithKinectDetectionSoftware(IAsyncResult ar)
        {
            try
            {
                // A new client replaces any earlier one in the shared field.
                _DetectionSoftwareInterface = _Listener.EndAcceptTcpClient(ar);
                
                AsyncSocketStateContainer receiveState = new AsyncSocketStateContainer();
                // Reading is armed before the ready notification, so a reply to any command sent
                // in response to it has a pending receive to land in.
                _DetectionSoftwareInterface.Client.BeginReceive(receiveState.Buffer, 0, receiveState.Buffer.Length, 0, RecieveMessageFromDetectionSoftware, receiveState);

                // Accepting again lets a restarted program reconnect without a new listener.
                _Listener.BeginAcceptTcpClient(ConnectWithKinectDetectionSoftware, _Listener);

                DaltabexCentralController.Instance.DetectionSoftwareReady(true);
                DaltabexCentralController.Instance.LogIssue("Detection software connected to central.", MessageType.Info);
            }
            catch (ObjectDisposedException ex)
            {
                // Reached when Dispose stops the listener while an accept is pending.
                DaltabexCentralController.Instance.LogIssue("Detectie software listener was disposed.", MessageType.Warning);
            }
        }

        void LostConnection()
        {
            DaltabexCentralController.Instance.DetectionSoftwareReady(false);
            DaltabexCentralController.Instance.LogIssue("Lost DetectSoft connection", MessageType.Warning);

            // If the process has not exited within 1000 ms it is left running and only a new
            // connection is awaited; a null process throws here and ends in the catch below,
            // skipping the new accept.
            try
            {
                if (_DetectionSoftware.WaitForExit(1000)) //its connection can close a moment before its end is seen
                    BootDetectionSoftware();

                _Listener.BeginAcceptTcpClient(ConnectWithKinectDetectionSoftware, _Listener);
            }
            catch(Exception)
            {
                DaltabexCentralController.Instance.LogIssue("ERROR: Lost sensor connection", MessageType.Error);
            }
        }

        void RecieveMessageFromDetectionSoftware(IAsyncResult ar)
        {
            // Stays 0 when an error is caught, but every error branch returns before the value is
            // used.
            int bytesRead = 0;

            try
            {
                bytesRead = _DetectionSoftwareInterface.Client.EndReceive(ar);
            }
            catch (Exception) when (_Disposed)
            {
                return; //closed by Dispose
            }
            catch (SocketException e)
            {
                // For socket, null and argument errors, LostConnection runs only when the client
                // reports itself disconnected; a new receive is attempted in either case.
                if (!_DetectionSoftwareInterface.Connected)
                {
                    LostConnection();
                }

                AsyncSocketStateContainer newContainer = new AsyncSocketStateContainer();
                try
                {
                    _DetectionSoftwareInterface.Client.BeginReceive(newContainer.Buffer, 0, newContainer.Buffer.Length, 0, RecieveMessageFromDetectionSoftware, newContainer);
                }
                catch (SocketException se)
                {
                    DaltabexCentralController.Instance.LogIssue("Issue at start recieving new DSoft message - " + e.Message, MessageType.Error);

                    LostConnection();
                }
                return;
            }
            catch (NullReferenceException e)
            {
                // A null interface makes the Connected check itself throw; the inner catch turns
                // that into LostConnection.
                try
                {
                    if (!_DetectionSoftwareInterface.Connected)
                    {
                        LostConnection();
                    }

                    AsyncSocketStateContainer newContainer = new AsyncSocketStateContainer();
                    try
                    {
                        _DetectionSoftwareInterface.Client.BeginReceive(newContainer.Buffer, 0, newContainer.Buffer.Length, 0, RecieveMessageFromDetectionSoftware, newContainer);
                    }
                    catch (SocketException se)
                    {
                        DaltabexCentralController.Instance.LogIssue("Issue start recieving new DSoft message - " + se.Message, MessageType.Error);

                        LostConnection();
                    }
                }
                catch(NullReferenceException exc)
                {
                    LostConnection();
                }
                return;
            }
            catch (ArgumentException e)
            {
                if (!_DetectionSoftwareInterface.Connected)
                {
                    LostConnection();
                }

                AsyncSocketStateContainer newContainer = new AsyncSocketStateContainer();
                try
                {
                    _DetectionSoftwareInterface.Client.BeginReceive(newContainer.Buffer, 0, newContainer.Buffer.Length, 0, RecieveMessageFromDetectionSoftware, newContainer);
                }
                catch (SocketException se)
                {
                    DaltabexCentralController.Instance.LogIssue("Issue start recieving new DSoft message - " + se.Message, MessageType.Error);

                    LostConnection();
                }
                return;
            }

            // Each read is taken as exactly one message starting at byte 0, and the list spans the
            // whole buffer, not just the bytesRead bytes received.
            AsyncSocketStateContainer container = (AsyncSocketStateContainer)ar.AsyncState;
            List<byte> message = new List<byte>(container.Buffer);

            if (bytesRead > 0)
            {
                try
                {
                    string str;
                    int length;
                    // Byte 0 is the message kind and, for text kinds, byte 1 is the text length.
                    // Example: bytes 2, 5 and then five characters log that text as Info and pass
                    // it to DistributeMessage.
                    switch (message[0])
                    {
                        case 0: //Error
                            length = message[1];
                            str = DaltabexCentralController.GetString(message.GetRange(2, length).ToArray());
                            DaltabexCentralController.Instance.LogIssue(str, MessageType.Warning);
                            break;
                        case 1: //Exception
                            length = message[1];
                            // Exception text starts at offset 5 instead of 2, so bytes 2 to 4 are
                            // not read.
                            str = DaltabexCentralController.GetString(message.GetRange(5, length).ToArray());
                            DaltabexCentralController.Instance.LogIssue(str, MessageType.Error);
                            break;
                        case 2: //Info
                            length = message[1];
                            str = DaltabexCentralController.GetString(message.GetRange(2, length).ToArray());
                            DaltabexCentralController.Instance.LogIssue(str, MessageType.Info);
                            DaltabexCentralController.Instance.DistributeMessage(str);//game verbose
                            break;
                        case 3: // command feedback
                            byte[] data = null;
                            // Data runs from byte 2 to the end of the buffer, unused trailing
                            // bytes included; it stays null only when the buffer is two bytes or
                            // shorter.
                            if (message.Count > 2)
                                data = message.GetRange(2, message.Count - 2).ToArray();
                            ProcessCommandFeedback(message[1], data);
                            break;
                        case 4: //callibration feedback
                            DaltabexCentralController.Instance.PlayAreaCallibrationStatus(message[1]);
                            break;
                        case 5: //state update
                            DaltabexCentralController.Instance.RecieveDetectSoftState(message[1]);
                            break;
                        default:
                            DaltabexCentralController.Instance.LogIssue("Central received invallid command from detection system.", MessageType.Warning);
                            break;
                    }
                }
                catch (Exception e)
                {
                    // Any decoding failure, such as a length running past the buffer or a feedback
                    // handler reading missing data, is logged here and receiving continues.
                    DaltabexCentralController.Instance.LogIssue("Central received corrupted command from detection system.", MessageType.Warning);
                }
            }
            else
            {
                // Zero bytes means the peer closed the connection; no new receive is armed, since
                // LostConnection waits for a fresh client.
                DaltabexCentralController.Instance.LogIssue("Central received empty message from detection system.", MessageType.Warning);
                LostConnection();
                return;
            }

            // A new state object per read gives each pending receive its own buffer.
            AsyncSocketStateContainer newReceiveState = new AsyncSocketStateContainer();
            try
            {
                _DetectionSoftwareInterface.Client.BeginReceive(newReceiveState.Buffer, 0, newReceiveState.Buffer.Length, 0, RecieveMessageFromDetectionSoftware, newReceiveState);
            }
            catch (SocketException se)
            {
                DaltabexCentralController.Instance.LogIssue("Issue start recieving new DSoft message - " + se.Message, MessageType.Error);

                LostConnection();
            }
        }

        void ProcessCommandFeedback(byte responseTo, byte[] data)
        {
            // When data is null, every case except DepthReset throws, and the caller's catch logs
            // it as a corrupted command.
            switch(responseTo)
            {
                case (byte)DetectionCommand.GetPlayArea:
                    // Four corners are read as eight consecutive 4-byte floats, x then y, in
                    // BitConverter byte order: corner 0 at offsets 0 and 4, corner 3 at 24 and 28.
                    List<Vector2> corners = new List<Vector2>();
                    corners.Add(new Vector2(BitConverter.ToSingle(data, 0), BitConverter.ToSingle(data, 4)));
                    corners.Add(new Vector2(BitConverter.ToSingle(data, 8), BitConverter.ToSingle(data, 12)));
                    corners.Add(new Vector2(BitConverter.ToSingle(data, 16), BitConverter.ToSingle(data, 20)));
                    corners.Add(new Vector2(BitConverter.ToSingle(data, 24), BitConverter.ToSingle(data, 28)));

                    DaltabexCentralController.Instance.SendPlayArea(corners);
                    break;
                case (byte)DetectionCommand.DepthReset:
                    DaltabexCentralController.Instance.SendCallibrated();
                    break;
                case (byte)DetectionCommand.GetSettings:
                    DaltabexCentralController.Instance.SendSettings(data[0], data[1]);
                    break;
                case (byte)DetectionCommand.GetDistance:
                    DaltabexCentralController.Instance.SendDistance(data[0]);
                    break;
                case (byte)DetectionCommand.GetOffset:
                    // The offset is a signed 16-bit value taken from the first two data bytes.
                    DaltabexCentralController.Instance.SendOffset(BitConverter.ToInt16(data,0));
                    break;
                default:
                    DaltabexCentralController.Instance.LogIssue("Central received invallid response to command from detection system.", MessageType.Warning);
                    break;
            }
        }

        public void Callibratie(List<Vector2> corners) 
        {
            // Each corner adds two 4-byte floats after the command byte, so four corners make 33
            // bytes, the same layout a GetPlayArea reply is decoded with. No corner count is sent.
            List<byte> data = new List<byte>();

            data.Add((byte)DetectionCommand.Callibrate);

            foreach (Vector2 corner in corners)
            {
                data.AddRange(BitConverter.GetBytes(corner.x));
                data.AddRange(BitConverter.GetBytes(corner.y));
            }

            SendMessage(data.ToArray());
        }

        public void GetPlayCorners() 
        {
            // Queries send only the command byte; any answer arrives later through the receive
            // callback, not as a return value.
            List<byte> data = new List<byte>();

            data.Add((byte)DetectionCommand.GetPlayArea);

            SendMessage(data.ToArray());
        }

        public void SetSettings(byte filter, byte maxSize)
        {
            List<byte> data = new List<byte>();

            data.Add((byte)DetectionCommand.SetSettings);
            // Both settings go as one raw byte each, filter first.
            data.Add(filter);
            data.Add(maxSize);

            SendMessage(data.ToArray());
        }

        public void ResetDepth()
        {
            List<byte> data = new List<byte>();

            data.Add((byte)DetectionCommand.DepthReset);

            SendMessage(data.ToArray());
        }

        public void GetSettings()
        {
            List<byte> data = new List<byte>();

            data.Add((byte)DetectionCommand.GetSettings);

            SendMessage(data.ToArray());
        }

        public void ClearPlayArea()
        {
            List<byte> data = new List<byte>();

            data.Add((byte)DetectionCommand.ClearPlayArea);

            SendMessage(data.ToArray());
        }

        public void GetDistance()
        {
            List<byte> data = new List<byte>();

            data.Add((byte)DetectionCommand.GetDistance);

            SendMessage(data.ToArray());
        }

        public void SetDistance(short distance)
        {
            List<byte> data = new List<byte>();

            data.Add((byte)DetectionCommand.SetDistance);

            // The distance goes as two bytes in BitConverter byte order, while a GetDistance reply
            // is decoded from one byte.
            data.AddRange(BitConverter.GetBytes(distance));

            SendMessage(data.ToArray());
        }

        public void GetPlayAreaStatus()
        {
            List<byte> data = new List<byte>();

            data.Add((byte)DetectionCommand.CheckPlayAreaStatus);

            SendMessage(data.ToArray());
        }

        public void GetOffset()
        {
            List<byte> data = new List<byte>();

            data.Add((byte)DetectionCommand.GetOffset);

            SendMessage(data.ToArray());
        }


        public void SetOffset(short offset)
        {
            List<byte> data = new List<byte>();

            data.Add((byte)DetectionCommand.SetOffset);

            // Two bytes in BitConverter byte order, the same form GetOffset replies are decoded
            // from.
            data.AddRange(BitConverter.GetBytes(offset));

            SendMessage(data.ToArray());
        }

        public void SendHalfSize(byte v)
        {
            List<byte> data = new List<byte>();

            data.Add((byte)DetectionCommand.HalfSendSize);

            data.Add(v);

            SendMessage(data.ToArray());
        }

        public void SetDetectSoftState(byte state)
        {
            List<byte> data = new List<byte>();

            data.Add((byte)DetectionCommand.SetState);

            data.Add(state);

            SendMessage(data.ToArray());
        }

        public void GetDetectSoftState()
        {
            List<byte> data = new List<byte>();

            data.Add((byte)DetectionCommand.GetState);

            SendMessage(data.ToArray());
        }

        void SendMessage(byte[] data)
        {
            // Commands are dropped silently until a client has connected; there is no queue or
            // retry.
            if (_DetectionSoftwareInterface == null)
                return;

            try
            {
                // The socket is the async state so CommandSend completes the send on that exact
                // socket.
                _DetectionSoftwareInterface.Client.BeginSend(data, 0, data.Length, 0, CommandSend, _DetectionSoftwareInterface.Client);
            }
            catch(SocketException e)
            {
                if(!_DetectionSoftwareInterface.Connected)
                {
                    LostConnection();
                }
            }
        }

        void CommandSend(IAsyncResult ar)
        {
            // Only completes the send; a lost connection is reported by the receive side.
            try
            {
                ((Socket)ar.AsyncState).EndSend(ar);
            }
            catch (SocketException) { } //the connection was lost
            catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            // Set before closing anything so the receive callback that fails as a result returns
            // quietly.
            _Disposed = true;
            // Stopping the listener makes a pending accept end with ObjectDisposedException, which
            // the accept callback logs.
            _Listener.Stop();

            if (_DetectionSoftwareInterface != null)
                _DetectionSoftwareInterface.Close();

            if (_DetectionSoftware != null)
            {
                // Kill runs only if the program is still alive and the close request could not be
                // delivered.
                if (!_DetectionSoftware.HasExited && !_DetectionSoftware.CloseMainWindow())
                    _DetectionSoftware.Kill(); //started hidden, it has no main window to close

                _DetectionSoftware.Dispose();
            }
        }
    }
}
