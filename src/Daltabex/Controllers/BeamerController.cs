/*
 * Runs the projector module as a child process and relays one-byte commands to it over a loopback
 * TCP connection on port 2240. The constructor starts listening before it launches the module, so
 * the port is open as soon as the module runs. Each accepted connection replaces the previous one.
 * Every command's callback joins the FIFO _PendingCallbacks, and every byte received completes the
 * oldest waiting callback, so replies are matched to commands only by their order. When the
 * connection fails or is lost, callbacks get 0xFF instead of a reply.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace Daltabex
{
    class BeamerController : IDisposable
    {
        public BeamerController()
        {
            // Bound to loopback, so only processes on this machine can connect.
            _Listener = new TcpListener(IPAddress.Loopback, 2240);
            _Listener.Start();
            _Listener.BeginAcceptTcpClient(ConnectWithBeamerModule, _Listener);

            BootBeamerModule();
        }

        Process _BeamerModule;
        TcpListener _Listener;
        TcpClient _BeamerModuleInterface;
        /// <summary>
        /// Holds the callbacks of commands that were sent and not yet answered, oldest first. Its
        /// lock also orders sends, enqueues and the closing of the connection.
        /// </summary>
        Queue<Action<byte>> _PendingCallbacks = new Queue<Action<byte>>();

        void BootBeamerModule()
        {
            try
            {
                // If the executable is missing, Process.Start throws Win32Exception, which is
                // logged here. _BeamerModule then stays null, and ShutDownBeamerModule allows for
                // that.
                _BeamerModule = Process.Start(PathContainer.Root + Path.DirectorySeparatorChar + PathContainer.Instance.BeamerModule);
            }
            catch (System.ComponentModel.Win32Exception)
            {
                DaltabexCentralController.Instance.LogIssue("ERROR: Projector module not found.", MessageType.Error);
            }
        }

        /// <summary>
        /// Completes an accept: stores the new connection, starts its first receive and re-arms the
        /// accept so a restarted module can reconnect. After Dispose stops the listener,
        /// EndAcceptTcpClient throws ObjectDisposedException, and the accept chain ends quietly.
        /// </summary>
        void ConnectWithBeamerModule(IAsyncResult ar)
        {
            try
            {
                _BeamerModuleInterface = _Listener.EndAcceptTcpClient(ar);

                AsyncSocketStateContainer receiveState = new AsyncSocketStateContainer();
                // Each receive gets a fresh state container, whose buffer carries that receive's
                // bytes to the callback.
                _BeamerModuleInterface.Client.BeginReceive(receiveState.Buffer, 0, receiveState.Buffer.Length, 0, RecieveMessageFromBeamerModule, receiveState);

                _Listener.BeginAcceptTcpClient(ConnectWithBeamerModule, _Listener);

                DaltabexCentralController.Instance.LogIssue("Projector module connected to central.", MessageType.Info);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Each byte read completes one command in order. If PowerOn and PowerQuery are waiting and
        /// bytes 01 00 arrive in one read, PowerOn's callback gets 1 and PowerQuery's gets 0. Bytes
        /// with no waiting command are dropped by Answer. A read of 0 bytes (the peer closed) or
        /// any exception falls through to LostConnection.
        /// </summary>
        void RecieveMessageFromBeamerModule(IAsyncResult ar)
        {
            AsyncSocketStateContainer container = (AsyncSocketStateContainer)ar.AsyncState;
            int bytesRead = 0;

            try
            {
                bytesRead = _BeamerModuleInterface.Client.EndReceive(ar);

                //Each byte answers the oldest command that is still waiting.
                for (int i = 0; i < bytesRead; i++)
                {
                    Answer(container.Buffer[i]);
                }

                if (bytesRead > 0)
                {
                    AsyncSocketStateContainer receiveState = new AsyncSocketStateContainer();
                    _BeamerModuleInterface.Client.BeginReceive(receiveState.Buffer, 0, receiveState.Buffer.Length, 0, RecieveMessageFromBeamerModule, receiveState);
                    // Only a positive read re-arms the receive and skips LostConnection.
                    return;
                }
            }
            catch (Exception)
            {
            }

            LostConnection();
        }

        void LostConnection()
        {
            DaltabexCentralController.Instance.LogIssue("Lost projector module connection", MessageType.Warning);

            // Closing and nulling under the lock makes any later SendCommand fail inside its try
            // and answer 0xFF at once.
            lock (_PendingCallbacks)
            {
                _BeamerModuleInterface?.Close();
                _BeamerModuleInterface = null;
            }

            // Every callback still queued gets 0xFF, oldest first. The loop ends because each
            // Answer dequeues one.
            while (_PendingCallbacks.Count > 0)
            {
                Answer(0xFF);
            }
        }

        /// <summary>
        /// Hands the byte to the oldest waiting callback, or ignores it when none is waiting. The
        /// callback runs outside the lock, so it does not hold up sends or other answers.
        /// </summary>
        void Answer(byte answer)
        {
            Action<byte> callback;

            lock (_PendingCallbacks)
            {
                if (_PendingCallbacks.Count == 0)
                    return;

                callback = _PendingCallbacks.Dequeue();
            }

            callback(answer);
        }

        void SendCommand(BeamerCommand command, Action<byte> callback)
        {
            // Sending and enqueueing under one lock keeps the queue in the same order as the bytes
            // on the wire, which the receive matching depends on.
            lock (_PendingCallbacks)
            {
                try
                {
                    // The command goes out as its enum value cast to a single byte.
                    _BeamerModuleInterface.Client.Send(new byte[] { (byte)command });
                    _PendingCallbacks.Enqueue(callback);
                    return;
                }
                catch (Exception)
                {
                }
            }

            // Reached when there is no connection or the send threw. The callback was not queued
            // and is answered with 0xFF right away.
            callback(0xFF);
        }

        /// <summary>
        /// Each public command goes through SendCommand. Its callback gets the module's reply byte,
        /// or 0xFF on failure.
        /// </summary>
        public void PowerOn(Action<byte> callback)
        {
            SendCommand(BeamerCommand.PowerOn, callback);
        }

        public void PowerOff(Action<byte> callback)
        {
            SendCommand(BeamerCommand.PowerOff, callback);
        }

        public void PowerQuery(Action<byte> callback)
        {
            SendCommand(BeamerCommand.PowerQuery, callback);
        }

        public void KeyStoneUp(Action<byte> callback)
        {
            SendCommand(BeamerCommand.KeyStoneUp, callback);
        }

        public void KeyStoneDown(Action<byte> callback)
        {
            SendCommand(BeamerCommand.KeyStoneDown, callback);
        }

        public void FocusIn(Action<byte> callback)
        {
            SendCommand(BeamerCommand.FocusIn, callback);
        }

        public void FocusOut(Action<byte> callback)
        {
            SendCommand(BeamerCommand.FocusOut, callback);
        }

        public void ZoomIn(Action<byte> callback)
        {
            SendCommand(BeamerCommand.ZoomIn, callback);
        }

        public void ZoomOut(Action<byte> callback)
        {
            SendCommand(BeamerCommand.ZoomOut, callback);
        }

        public void SetInputHDMI1(Action<byte> callback)
        {
            SendCommand(BeamerCommand.SetInputHDMI1, callback);
        }

        public void SetInputHDMI2(Action<byte> callback)
        {
            SendCommand(BeamerCommand.SetInputHDMI2, callback);
        }

        public void ShutDownBeamerModule()
        {
            try
            {
                // Kill on a process that has ended throws a SystemException, which is ignored
                // here.
                _BeamerModule?.Kill();
            }
            catch (SystemException) { }
        }

        /// <summary>
        /// Stopping the listener ends the accept chain. Closing the connection ends the pending
        /// receive, which leads into LostConnection.
        /// </summary>
        public void Dispose()
        {
            _Listener.Stop();
            _BeamerModuleInterface?.Close();
            ShutDownBeamerModule();
        }
    }
}
