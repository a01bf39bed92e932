/*
 * Serves remote GUI clients over TCP port 2238, and also starts the local menu process when more
 * than one screen exists and its executable is present. Accepted clients are wrapped in
 * GuiConnection and kept in a list that is replaced under a lock rather than modified in place.
 * Each Send method builds one packet, a leading command byte plus a payload in BitConverter byte
 * order, and writes it to every connected GUI. Incoming bytes reach ProcessMessage, which
 * dispatches on the first byte to the central controller and recurses over any bytes left after
 * that command. Dispose stops the listener, disposes the connections and asks the local menu to
 * close.
 */
using System;
using System.IO;
using System.Text;
using System.Net.Sockets;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Collections.Generic;
using System.Net;

#nullable disable
namespace Daltabex {
	class RemoteGuiController : IDisposable {

		#region Members

		private TcpListener _Listener;
		/// <summary>
		/// The Send methods and Dispose read this field without the lock and iterate whichever list
		/// they got, so writers swap in a new list instead of changing it.
		/// </summary>
		private List<GuiConnection> _ConnectedInterfaces = new List<GuiConnection>();

		/// <summary>
		/// Null unless the local menu was started; Dispose checks this before closing it.
		/// </summary>
		private Process _LocalMenu;

		#endregion

		#region Constructors

		public RemoteGuiController() {

			// The local menu is only started on setups with a second screen, from LocalMenu
			// relative to Root.
			if (System.Windows.Forms.Screen.AllScreens.Length > 1 && File.Exists(PathContainer.Root + Path.DirectorySeparatorChar + PathContainer.Instance.LocalMenu)) {

				ProcessStartInfo p = new ProcessStartInfo(PathContainer.Root + Path.DirectorySeparatorChar + PathContainer.Instance.LocalMenu);
				p.WindowStyle = ProcessWindowStyle.Normal;

				try {
					_LocalMenu = Process.Start(p);
				}
				catch (Exception) {
					DaltabexCentralController.Instance.LogIssue("Local menu files not found.", MessageType.Error);
				}

			}

			_Listener = new TcpListener(System.Net.IPAddress.Any, 2238);

			_Listener.Start();
			// One asynchronous accept is pending at a time; ConnectGui starts the next one after
			// each client.
			_Listener.BeginAcceptTcpClient(ConnectGui, _Listener);

		}

		#endregion

		#region Network methods

		/// <summary>
		/// Completes one accept, registers the client and starts the next accept. An
		/// ObjectDisposedException is swallowed, which ends the chain because no new accept is
		/// begun.
		/// </summary>
		private void ConnectGui(IAsyncResult ar) {

			try {

				GuiConnection gui = new GuiConnection(_Listener.EndAcceptTcpClient(ar), this);
				lock (this) { _ConnectedInterfaces = new List<GuiConnection>(_ConnectedInterfaces) { gui }; } //a new list: other threads may be sending to the old one
				DaltabexCentralController.Instance.LogIssue("New gui connected.", MessageType.Info);
				_Listener.BeginAcceptTcpClient(ConnectGui, _Listener);

			}
			catch (ObjectDisposedException) {

			}

		}
		/// <summary>
		/// Packet 0x1 is five bytes, the command then filter and size as two-byte integers, e.g.
		/// filter 3 and size 10 on a little-endian machine give 01 03 00 0A 00.
		/// </summary>
		public void SendSettings(short filter, short size) {

			List<byte> package = new List<byte>();
			package.Add(0x1);

			package.AddRange(BitConverter.GetBytes(filter));
			package.AddRange(BitConverter.GetBytes(size));

			foreach (GuiConnection con in _ConnectedInterfaces) {
				con.SendMessage(package.ToArray());
			}

		}
		/// <summary>
		/// Packet 0x2 carries no corner count; the number of corners is implied only by the packet
		/// length.
		/// </summary>
		public void SendPlayArea(List<Vector2> corners) {

			List<byte> package = new List<byte>();
			package.Add(0x2);

			foreach (Vector2 corner in corners) {

				package.AddRange(BitConverter.GetBytes(corner.x));
				package.AddRange(BitConverter.GetBytes(corner.y));

			}

			foreach (GuiConnection con in _ConnectedInterfaces) {
				con.SendMessage(package.ToArray());
			}

		}
		/// <summary>
		/// Packet 0x3 holds the command, a two-byte length, then the structure bytes. The length
		/// field is an Int16, so its range ends at 32767.
		/// </summary>
		public void SendMenuStructure(byte[] structure) {

			List<byte> package = new List<byte>();
			package.Add(0x3);

			package.AddRange(BitConverter.GetBytes(((Int16)structure.Length)));
			package.AddRange(structure);

			foreach (GuiConnection con in _ConnectedInterfaces) {
				con.SendMessage(package.ToArray());
			}

		}
		public void SendCallibrated() {

			List<byte> package = new List<byte>();
			package.Add(0x4);

			foreach (GuiConnection con in _ConnectedInterfaces) {
				con.SendMessage(package.ToArray());
			}

		}
		/// <summary>
		/// Packet 0x5 is the command, a one-byte count, then two bytes per PIN, e.g. three PINs
		/// give 1 + 1 + 6 = 8 bytes. The count is cast to byte, so it holds up to 255.
		/// </summary>
		public void SendPINs(List<Int16> pins) {

			List<byte> package = new List<byte>();
			package.Add(0x5);
			package.Add((byte)pins.Count);

			foreach (Int16 pin in pins) { package.AddRange(BitConverter.GetBytes(pin)); }

			foreach (GuiConnection con in _ConnectedInterfaces) {
				con.SendMessage(package.ToArray());
			}

		}
		/// <summary>
		/// BitConverter writes a bool as one byte, 1 for true and 0 for false.
		/// </summary>
		public void SendSystemStatus(bool isReady) {

			List<byte> package = new List<byte>();
			package.Add(0x6);
			package.AddRange(BitConverter.GetBytes(isReady));

			foreach (GuiConnection con in _ConnectedInterfaces) {
				con.SendMessage(package.ToArray());
			}

		}
		/// <summary>
		/// Packet 0x7 is ASCII text after a one-byte length, e.g. "ok" gives 07 02 6F 6B. The
		/// length is cast to byte, so it holds up to 255.
		/// </summary>
		public void SendMessage(string msg) {

			List<byte> package = new List<byte>();
			package.Add(0x7);

			byte[] msgAsBytes = Encoding.ASCII.GetBytes(msg);
			package.Add((byte)msgAsBytes.Length);
			package.AddRange(msgAsBytes);

			foreach (GuiConnection con in _ConnectedInterfaces) {
				con.SendMessage(package.ToArray());
			}

		}
		public void PlayAreaCallibrationStatus(byte AreaIsCallibrated) {

			List<byte> package = new List<byte>();
			package.Add(0x8);
			package.Add(AreaIsCallibrated);

			foreach (GuiConnection con in _ConnectedInterfaces) {
				con.SendMessage(package.ToArray());
			}

		}
		/// <summary>
		/// Packet 0x9 writes each MAC as ASCII followed by an '@' separator. No length field is
		/// sent, so two MACs end with two separators.
		/// </summary>
		public void SendMac(List<string> macs) {

			List<byte> package = new List<byte>();
			package.Add(0x9);

			foreach (string mac in macs) {

				package.AddRange(Encoding.ASCII.GetBytes(mac));
				package.AddRange(Encoding.ASCII.GetBytes("@"));

			}

			foreach (GuiConnection con in _ConnectedInterfaces) {
				con.SendMessage(package.ToArray());
			}

		}
		public void SendBeamerPowerStatus(byte status) {

			List<byte> package = new List<byte>();
			package.Add(0xA);
			package.Add(status);

			foreach (GuiConnection con in _ConnectedInterfaces) {
				con.SendMessage(package.ToArray());
			}

		}
		public void SendBeamerCommandFeedback() {

			List<byte> package = new List<byte>();
			package.Add(0xB);

			foreach (GuiConnection con in _ConnectedInterfaces) {
				con.SendMessage(package.ToArray());
			}

		}
		public void SendOffset(Int16 offset) {

			List<byte> package = new List<byte>();
			package.Add(0xC);
			package.AddRange(BitConverter.GetBytes(offset));

			foreach (GuiConnection con in _ConnectedInterfaces) {
				con.SendMessage(package.ToArray());
			}

		}
		public void SendDistance(byte dist) {

			List<byte> package = new List<byte>();
			package.Add(0xD);
			package.Add(dist);

			foreach (GuiConnection con in _ConnectedInterfaces) {
				con.SendMessage(package.ToArray());
			}

		}
		public void SendDetectSoftState(byte state) {

			List<byte> package = new List<byte>();
			package.Add(0xE);
			package.Add(state);

			foreach (GuiConnection con in _ConnectedInterfaces) {
				con.SendMessage(package.ToArray());
			}

		}
		/// <summary>
		/// Packet 0xF is raw ASCII text with no length prefix, so only the packet length delimits
		/// it.
		/// </summary>
		public void SendGameSettings(string settingsData) {

			List<byte> package = new List<byte>();
			package.Add(0xF);
			package.AddRange(Encoding.ASCII.GetBytes(settingsData));

			foreach (GuiConnection con in _ConnectedInterfaces) {
				con.SendMessage(package.ToArray());
			}

		}
		public void SendVersionCheckResult(bool upToDate) {

			List<byte> package = new List<byte>();
			package.Add(0x10);
			package.AddRange(BitConverter.GetBytes(upToDate));

			foreach (GuiConnection con in _ConnectedInterfaces) {
				con.SendMessage(package.ToArray());
			}

		}
		public void SendVolume(byte volume) {

			List<byte> package = new List<byte>();
			package.Add(0x11);
			package.Add(volume);

			foreach (GuiConnection con in _ConnectedInterfaces) {
				con.SendMessage(package.ToArray());
			}

		}
		/// <summary>
		/// Handles the command at the start of the received bytes, then recurses on the rest.
		/// commandLength is how many bytes that command used, 1 when it has no payload. E.g.
		/// receiving 07 12 05 handles 0x7 with length 1, then 0x12 with volume 5 and length 2,
		/// leaving nothing.
		/// </summary>
		public void ProcessMessage(byte[] data, int recievedBytes) {

			List<byte> messageData = new List<byte>(data);
			// Drops buffer bytes beyond recievedBytes so only received data is parsed.
			messageData.RemoveRange(recievedBytes, data.Length - recievedBytes);

			int commandLength = 1;

			switch (messageData[0]) {

				//Reset Detection Depth
				case (0x1):

					DaltabexCentralController.Instance.ResetDepth();

					break;

				//Get the play area corners
				case (0x2):

					DaltabexCentralController.Instance.GetPlayAreaCorners();

					break;

				//Set the settings
				case (0x3):

					DaltabexCentralController.Instance.SetSettings(messageData[1], messageData[2]);
					commandLength = 3;

					break;

				//Calibrate
				case (0x4):

					List<Vector2> area = new List<Vector2>();

					// Reads four corners from 32 payload bytes after the command. i steps 0, 2, 4,
					// 6, so corner n takes its x float at offset 8n+1 and its y at 8n+5; the last
					// y ends at byte 32, matching commandLength 33.
					for (int i = 0; i < 8; i += 2) {
						area.Add(new Vector2(
							BitConverter.ToSingle(messageData.ToArray(), (i * 4) + 1),
							BitConverter.ToSingle(messageData.ToArray(), (i * 4) + 5)));
					}

					DaltabexCentralController.Instance.Callibrate(area);

					commandLength = 33;

					break;

				//Sensordata
				case (0x5):

					DaltabexCentralController.Instance.BootDetectionFeedback();

					break;

				//Window stuff
				case (0x6):

					DaltabexCentralController.Instance.LogIssue(DaltabexCentralController.GetString(messageData.GetRange(1, messageData.Count - 1).ToArray()), MessageType.Warning);
					commandLength = int.MaxValue;//Stops it from handling more bytes. Commands shouldn't come in this fast anyway.

					break;

				//Get the PINs
				case (0x7):

					DaltabexCentralController.Instance.GetPINs();

					break;

				//Clear all the PINs
				case (0x8):

					DaltabexCentralController.Instance.ClearUserPINs();

					break;

				//Remove PIN
				case (0x9):

					DaltabexCentralController.Instance.RemovePIN(BitConverter.ToInt16(messageData.ToArray(), 1));
					commandLength = 3;

					break;

				//Add PIN
				case (0xA):

					DaltabexCentralController.Instance.AddPIN(BitConverter.ToInt16(messageData.ToArray(), 1));
					commandLength = 3;

					break;

				//Stop the game
				case (0xB):

					DaltabexCentralController.Instance.StopGame();

					break;

				//Get the system status (first time checkup: Process start/softwarecheck/....)
				case (0xC):

					//Let's force Central to give us a reply.
					DaltabexCentralController.Instance.GetSystemStatus();

					break;

				//Beamer Keystone
				case (0xD):

					DaltabexCentralController.Instance.BeamerKeystone(BitConverter.ToBoolean(messageData.ToArray(), 1));
					commandLength = 2;
					break;

				//Beamer Focus
				case (0xE):

					DaltabexCentralController.Instance.BeamerFocus(BitConverter.ToBoolean(messageData.ToArray(), 1));
					commandLength = 2;

					break;

				//Beamer Zoom
				case (0xF):

					DaltabexCentralController.Instance.BeamerZoom(BitConverter.ToBoolean(messageData.ToArray(), 1));
					commandLength = 2;

					break;

				//Get list of games
				case (0x10):

					DaltabexCentralController.Instance.GetGames();

					break;

				//Boot a game
				case (0x11):

					DaltabexCentralController.Instance.BootGame(DaltabexCentralController.Instance.GetPathFromData(BitConverter.ToInt16(messageData.ToArray(), 1)));
					commandLength = 3;
					break;

				//Set Volume
				case (0x12):

					DaltabexCentralController.Instance.VolumeSet(messageData[1]);
					commandLength = 2;

					break;

				//Get the status for the playarea (used in sensor tab)
				case (0x13):

					DaltabexCentralController.Instance.GetPlayAreaStatus();

					break;

				//Reboot the PC
				case (0x14):

					DaltabexCentralController.Instance.RebootSystem();

					break;

				//Turn off the PC
				case (0x15):

					DaltabexCentralController.Instance.ShutdownSystem();

					break;

				//Get the mac for coupling
				case (0x16):

					DaltabexCentralController.Instance.GetMacForCoupling();

					break;

				//Get Beamer power status
				case (0x17):

					DaltabexCentralController.Instance.BeamerPowerStatus();

					break;

				//Beamer on/off
				case (0x18):

					DaltabexCentralController.Instance.BeamerPower(BitConverter.ToBoolean(messageData.ToArray(), 1));
					commandLength = 2;

					break;

				//Get Detection Distance
				case (0x19):

					DaltabexCentralController.Instance.GetDetectionDistance();

					break;

				//Set Detection Distance
				case (0x1A):

					DaltabexCentralController.Instance.SetDetectionDistance(BitConverter.ToInt16(messageData.ToArray(), 1));
					commandLength = 3;

					break;

				//Get Detection Offset
				case (0x1B):

					DaltabexCentralController.Instance.GetDetectionOffset();

					break;

				//Set Detection Offset
				case (0x1C):

					DaltabexCentralController.Instance.SetDetectionOffset(BitConverter.ToInt16(messageData.ToArray(), 1));
					commandLength = 3;

					break;

				//Set Language
				case (0x1D):

					// The two payload bytes are read as two ASCII characters.
					DaltabexCentralController.Instance.SetLanguage(Encoding.ASCII.GetString(new byte[] { messageData[1], messageData[2] }));
					commandLength = 3;

					break;

				//Set box size
				case (0x1E):

					DaltabexCentralController.Instance.SetHalfSize(messageData[1]);
					commandLength = 2;

					break;

				//Get state detection soft
				case (0x1F):

					DaltabexCentralController.Instance.GetDetectSoftState();

					break;

				//Set state detection soft
				case (0x20):

					DaltabexCentralController.Instance.SetDetectSoftState(messageData[1]);
					commandLength = 2;

					break;

				//Set the game data
				case (0x21):

					// The payload is a two-byte value that GetPathFromData turns into a path, then
					// text to the end. commandLength covers the whole message, so nothing after it
					// is parsed again.
					DaltabexCentralController.Instance.SetGameSettings(DaltabexCentralController.Instance.GetPathFromData(BitConverter.ToInt16(messageData.ToArray(), 1)), DaltabexCentralController.GetString(messageData.GetRange(3, messageData.Count - 3).ToArray()));
					commandLength = messageData.Count;

					break;

				//Set Beamer input
				case (0x22):

					DaltabexCentralController.Instance.SetBeamerInput(BitConverter.ToBoolean(messageData.ToArray(), 1));
					commandLength = 2;

					break;

				//Get the game data
				case (0x23):

					DaltabexCentralController.Instance.GetGameSettings(DaltabexCentralController.Instance.GetPathFromData(BitConverter.ToInt16(messageData.ToArray(), 1)));
					commandLength = 3;

					break;

				//Run CallibrationAid
				case (0x24):

					// Uses the configured CallibrationAid path under Root, not a value from the
					// payload.
					DaltabexCentralController.Instance.BootGameSpecial(PathContainer.Root + Path.DirectorySeparatorChar + PathContainer.Instance.CallibrationAid);

					break;

				//Check version number
				case (0x25):
					DaltabexCentralController.Instance.CheckVersionOfApp(BitConverter.ToInt32(messageData.ToArray(), 1));
					// One command byte plus a four-byte Int32.
					commandLength = 5;

					break;

				//Get Volume
				case (0x26):
					DaltabexCentralController.Instance.VolumeGet();
					break;

				// An unknown command keeps length 1, so the next byte is tried as a new command.
				default:

					DaltabexCentralController.Instance.LogIssue("Gui send an invallid message to central.", MessageType.Warning);

					break;

			}

			// Parsing ends when no bytes remain; commands 0x6 and 0x21 set lengths that always end
			// it here.
			if (recievedBytes > commandLength) {

				ProcessMessage(messageData.GetRange(commandLength, recievedBytes - commandLength).ToArray(), recievedBytes - commandLength);

			}

		}
		/// <summary>
		/// Removes the sender by building a filtered copy of the list, so a sender loop keeps its
		/// old list, then disposes the connection.
		/// </summary>
		public void LostConnection(GuiConnection sender) {

			lock (this) { _ConnectedInterfaces = _ConnectedInterfaces.FindAll(con => con != sender); }

			DaltabexCentralController.Instance.LogIssue("A Gui lost connection.", MessageType.Warning);

			sender.Dispose();

		}

		#endregion

		/// <summary>
		/// Stops accepting first, then disposes each connection in the current list before clearing
		/// it. The local menu is only asked to close its main window, not killed.
		/// </summary>
		public void Dispose() {

			_Listener.Stop();
			foreach (GuiConnection con in _ConnectedInterfaces) {

				con.Dispose();

			}
			lock (this) { _ConnectedInterfaces = new List<GuiConnection>(); }

			if (_LocalMenu != null) {
				_LocalMenu.CloseMainWindow();
				_LocalMenu.Dispose();
			}

		}

	}

}
