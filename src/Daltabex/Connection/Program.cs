/*
 * Sets up WinForms rendering, passes the command-line arguments to the central controller's Start,
 * then exits with ExitCode, which stays ERROR unless set.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;

#nullable disable
namespace Daltabex {

	static class Program {

		public static ExitCode ExitCode = ExitCode.ERROR;

		[STAThread]
		static void Main() {

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

			DaltabexCentralController.Instance.Start(new List<string>(Environment.GetCommandLineArgs()));

			Environment.Exit((int)ExitCode);
		}
	}
}
