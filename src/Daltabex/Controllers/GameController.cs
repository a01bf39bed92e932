/*
 * Launches game executables and accepts their connection back on TCP port 2237 on any interface.
 * When a game connects it is sent the system language, and each read from it is reduced to its
 * first byte and passed to ProcessMessage, which only logs refusals and unknown values. RunGame
 * closes any previous game first and warns once, after 15000 ms, if no game connection exists. A
 * zero-byte read closes the connection and clears _Game.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Daltabex
{
    class GameController : IDisposable
    {
        public GameController()
        {
            _Listener = new TcpListener(IPAddress.Any, 2237);
            _Listener.Start();

            _Listener.BeginAcceptTcpClient(ConnectWithSoftware, _Listener);
        }

        private TcpListener _Listener;
        private TcpClient _Game;
        
        /// <summary>
        /// Only the most recently launched game is tracked; CloseGame kills it before another
        /// starts.
        /// </summary>
        private Process GameProcess;

        /// <summary>
        /// CommandSend takes one queued message per completed send.
        /// </summary>
        private Queue<byte[]> _MessageQueue = new Queue<byte[]>();

        public void RunGame(string path)
        {
            CloseGame();

            string exeFile = string.Empty;

            // The last match in enumeration order wins, and matching is by substring of the full
            // path: a folder holding Game.exe and Game.lnk starts whichever is listed last, while
            // CrashHandler.exe is skipped.
            foreach (string file in Directory.GetFiles(path))
            {
                if ((file.Contains(".exe") && !file.Contains("CrashHandler")) 
                    || file.Contains(".lnk"))
                {
                    exeFile = file;
                }
            }

            // With no match nothing starts and no check is scheduled.
            if (!exeFile.Equals(string.Empty))
            {
                GameProcess = Process.Start(exeFile);
                // One-shot check: it only logs and does not retry.
                System.Threading.Tasks.Task.Delay(15000).ContinueWith(t => Check());
            }            
        }

        void Check()
        {
            if (_Game == null)
            {
                DaltabexCentralController.Instance.LogIssue("Failed to start game.", MessageType.Warning);
            }
        }

        public void RunGameWithDirectPath(string gamePath)
        {
            CloseGame();

            // Unlike RunGame, a missing file is ignored silently and no connection check is
            // scheduled.
            if(File.Exists(gamePath))
            {
                GameProcess = Process.Start(gamePath);
            }
        }

        public void CloseGame()
        {
            if (GameProcess != null)
            {
                // Errors from Kill or Dispose, for example when the process already exited, are
                // ignored and the field is cleared anyway.
                try
                {
                    GameProcess.Kill();
                    GameProcess.Dispose();

                }
                catch (SystemException) { }

                GameProcess = null;
            }
        }

        void ConnectWithSoftware(IAsyncResult ar)
        {
            try
            {
                // A new connection replaces the earlier one.
                _Game = _Listener.EndAcceptTcpClient(ar);

                AsyncSocketStateContainer receiveState = new AsyncSocketStateContainer();
                _Game.Client.BeginReceive(receiveState.Buffer, 0, receiveState.Buffer.Length, 0, ReciveMessage, receiveState);


                _Listener.BeginAcceptSocket(ConnectWithSoftware, _Listener);
                
                // The language is sent as soon as a game connects.
                SendLanguage(DaltabexCentralController.Instance.SystemLanguage);
            }
            catch (ObjectDisposedException ex)
            {
                return;
            }
        }

        public void SendLanguage(string code)
        {
            List<byte> data = new List<byte>();

            data.Add((byte)GameCommand.SendLanguage);

            // The code follows as ASCII bytes with no length byte, so it runs to the end of the
            // message.
            data.AddRange(Encoding.ASCII.GetBytes(code));

            SendMessage(data.ToArray());
        }

        void SendMessage(byte[] data)
        {
            // Messages are dropped while no game is connected.
            if (_Game == null)
                return;

            try
            {
                _Game.Client.BeginSend(data, 0, data.Length, 0, CommandSend, _Game.Client);
            }
            catch (SocketException e)
            {
                if (!_Game.Connected)
                {
                }
            }
            
        }

        void CommandSend(IAsyncResult ar)
        {
            try
            {
                ((Socket)ar.AsyncState).EndSend(ar);
            }
            catch (SocketException) { } //the connection was lost
            catch (ObjectDisposedException) { }

            if (_MessageQueue.Count > 0)
            {
                SendMessage(_MessageQueue.Dequeue());
            }
        }

        void ReciveMessage(IAsyncResult ar)
        {
            AsyncSocketStateContainer container = (AsyncSocketStateContainer)ar.AsyncState;

            try
            {
                int bytesRead = _Game.Client.EndReceive(ar);
                // A zero-byte read means the game closed the socket; receiving stops until a new
                // game connects.
                if (bytesRead == 0) { CloseConnection(); return; }

                // Only the first byte of each read is used; further bytes in the same read are
                // ignored.
                ProcessMessage(container.Buffer[0]);

                AsyncSocketStateContainer receiveState = new AsyncSocketStateContainer();
                _Game.Client.BeginReceive(receiveState.Buffer, 0, receiveState.Buffer.Length, 0, ReciveMessage, receiveState);
            }
            catch (Exception)
            {
                // Any exception ends the receive loop for this connection without resetting _Game.
                if (_Game?.Client?.Connected == false)
                {
                }
            }
        }

        void ProcessMessage(byte msg)
        {
            // These status values are recognised but need no action here.
            switch (msg)
            {
                case (byte)GameCommand.AssetsLoaded:
                    break;
                case (byte)GameCommand.GameReady:
                    break;
                case (byte)GameCommand.GamePaused:
                    break;
                case (byte)GameCommand.GameResumed:
                    break;
                case (byte)GameCommand.TutorialSkipped:
                    break;
                case (byte)GameCommand.TutorialFinished:
                    break;
                case (byte)GameCommand.CountDown:
                    break;
                case (byte)GameCommand.Starting:
                    break;
                case (byte)GameCommand.GameConnectionRefused:
                    DaltabexCentralController.Instance.LogIssue("Game failed to connect to detection software.", MessageType.Error);
                    break;
                default:
                    DaltabexCentralController.Instance.LogIssue("Game send invallid message.", MessageType.Warning);
                    break;
            }
        }

        public void Stop()
        {
            // Asks the game to close and releases the handle without waiting for it to exit.
            if (GameProcess != null)
            {
                GameProcess.CloseMainWindow();
                GameProcess.Dispose();
            }
        }

        void CloseConnection()
        {
            if (_Game != null)
            {
                _Game.Close();
                _Game = null;
            }
        }

        public void Dispose()
        {
            // The socket is closed before the game is asked to exit.
            CloseConnection();
            Stop();
        }
    }
}
