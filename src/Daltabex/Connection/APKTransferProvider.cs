/*
 * Serves the Daltabex.apk file from the program's base directory to TCP clients on port 2239, one
 * client per accept. Each accept callback sends a four-byte length prefix and then the file bytes.
 * It logs any failure as a warning and then waits for the next client.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

#nullable disable
namespace Daltabex {
	static class APKTransferProvider {

		#region Members

		private static TcpListener _Listener;

		#endregion

		#region Methods

		public static void StartService() {

			_Listener = new TcpListener(IPAddress.Any, 2239);

			_Listener.Start();
			_Listener.BeginAcceptTcpClient(SendAPK, _Listener);

		}

		//Sends the app that lies beside BuildVersionAPP.txt: its length as an Int32, then its bytes.
		private static void SendAPK(IAsyncResult ar) {

			try {

				using (TcpClient client = _Listener.EndAcceptTcpClient(ar)) {

					byte[] apk = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Daltabex.apk"));

					client.Client.Send(BitConverter.GetBytes(apk.Length));
					client.Client.Send(apk);

				}

			}
			catch (Exception e) {
				DaltabexCentralController.Instance.LogIssue("Failed to send the app: " + e.Message, MessageType.Warning);
			}

			// This sits outside the try, so a failed transfer does not stop later clients from
			// being served.
			_Listener.BeginAcceptTcpClient(SendAPK, _Listener);

		}

		#endregion

	}

}
