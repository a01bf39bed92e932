/*
 * Wraps one connected GUI client socket for RemoteGuiController. Reading starts in the constructor
 * and re-arms after every non-empty read. Each read's buffer and byte count, and every failure, go
 * to the controller through DaltabexCentralController.MainThread, so controller code runs on that
 * dispatcher instead of socket callback threads. Sends are fire-and-forget and their completion
 * errors are ignored.
 */
using System;
using System.Net.Sockets;
using System.Windows.Threading;

namespace Daltabex
{
    class GuiConnection : IDisposable
    {
        private TcpClient _Connection;
        private RemoteGuiController _RemoteGuiController;

        public GuiConnection(TcpClient conn, RemoteGuiController remoteGuiController)
        {
            _Connection = conn;
            _RemoteGuiController = remoteGuiController;

            AsyncSocketStateContainer receiveState = new AsyncSocketStateContainer();
            _Connection.Client.BeginReceive(receiveState.Buffer, 0, receiveState.Buffer.Length, 0, ReceiveMessage, receiveState);
        }

        public void SendMessage(byte[] data)
        {
            try
            {
                _Connection.Client.BeginSend(data, 0, data.Length, 0, DoneSending, this);
            }
            catch(SocketException e)
            {
                // A send that cannot start is treated as a lost connection.
                DaltabexCentralController.MainThread.BeginInvoke(DispatcherPriority.Normal, new Action(() => _RemoteGuiController.LostConnection(this)));
            }
        }

        private void DoneSending(IAsyncResult ar)
        {
            try
            {
                _Connection.Client.EndSend(ar);
            }
            catch (NullReferenceException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException)
            {
                //the connection was lost
            }
        }

        void ReceiveMessage(IAsyncResult ar)
        {
            AsyncSocketStateContainer state = (AsyncSocketStateContainer)ar.AsyncState;
            int bytesRead = 0;

            try
            {
                bytesRead = _Connection.Client.EndReceive(ar);
            }
            catch (SocketException e)
            {
                // No return here: bytesRead stays 0, so control also reaches the empty-read branch
                // below.
                DaltabexCentralController.Instance.LogIssue(e.Message, MessageType.Warning);
                DaltabexCentralController.MainThread.BeginInvoke(DispatcherPriority.Normal, new Action(() => _RemoteGuiController.LostConnection(this)));
            }
            catch (NullReferenceException obdEx)
            {
                DaltabexCentralController.MainThread.BeginInvoke(DispatcherPriority.Normal, new Action(() => _RemoteGuiController.LostConnection(this)));
                return;
            }
            catch (ObjectDisposedException obdEx)
            {
                DaltabexCentralController.MainThread.BeginInvoke(DispatcherPriority.Normal, new Action(() => _RemoteGuiController.LostConnection(this)));
                return;
            }

            if (bytesRead > 0)
            {
                // The controller gets the whole buffer plus bytesRead, which marks how much of it
                // holds received data.
                DaltabexCentralController.MainThread.BeginInvoke(DispatcherPriority.Normal, new Action(() => _RemoteGuiController.ProcessMessage(state.Buffer, bytesRead)));

                // A fresh buffer is needed because the queued ProcessMessage still holds the old
                // one and may run after the next read completes.
                AsyncSocketStateContainer receiveState = new AsyncSocketStateContainer();
                try
                {
                    _Connection.Client.BeginReceive(receiveState.Buffer, 0, receiveState.Buffer.Length, 0, ReceiveMessage, receiveState);
                }
                catch (SocketException e)
                {
                    DaltabexCentralController.MainThread.BeginInvoke(DispatcherPriority.Normal, new Action(() => _RemoteGuiController.LostConnection(this)));
                }
            }
            else
            {
                // A zero-byte read means the peer closed its side.
                DaltabexCentralController.Instance.LogIssue("Gui send an Empty message to central. aka lost connection?", MessageType.Warning);
                DaltabexCentralController.MainThread.BeginInvoke(DispatcherPriority.Normal, new Action(() => _RemoteGuiController.LostConnection(this)));
            }
        }

        public void Dispose()
        {
            _Connection.Close();
            _Connection.Dispose();
        }
    }
}
