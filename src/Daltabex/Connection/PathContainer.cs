/*
 * Loads install settings from PathContainer.xml in Root and shares them through a lazily created
 * instance, writing a default file if none exists. Paths are relative to Root. After loading, the
 * detection, calibration and beamer paths are checked, and a missing file is replaced by another
 * .exe found in the same folder. Checking stops at the first path that can't be resolved, after
 * telling the central controller that system files are missing.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Linq;

#nullable disable
namespace Daltabex {
	public class PathContainer {

		#region Singleton

		private static PathContainer _Instance;

		public static PathContainer Instance {

			get {
				if (_Instance == null) {

					_Instance = LoadPathContainer();
					_Instance.ValidatePaths();

				}
				return _Instance;
			}

		}

		#endregion

		/// <summary>
		/// Base directory of the app domain; the path fields are combined with it.
		/// </summary>
		public static string Root = AppDomain.CurrentDomain.BaseDirectory;

		public string DetectionSoftware;
		public string CallibrationAid;
		public string LocalMenu;
		public string BeamerModule;
		public bool IsTestSetup;
		public string DMXAddress;

		private static PathContainer LoadPathContainer() {

			XmlSerializer serializer = new XmlSerializer(typeof(PathContainer));

			if (File.Exists(Root + Path.DirectorySeparatorChar + "PathContainer.xml")) {
				return (PathContainer)serializer.Deserialize(new FileStream(Root + Path.DirectorySeparatorChar + "PathContainer.xml", FileMode.Open));
			}
			else {
				// Writes the defaults so later runs find a file. The object returned is a fresh
				// default, not the one read back.
				serializer.Serialize(new FileStream(Root + Path.DirectorySeparatorChar + "PathContainer.xml", FileMode.OpenOrCreate), new PathContainer());
				return new PathContainer();
			}

		}

		private void ValidatePaths() {

			if (!ValidateSinglePath(ref DetectionSoftware)) { return; }
			if (!ValidateSinglePath(ref CallibrationAid)) { return; }
			if (!ValidateSinglePath(ref BeamerModule)) { return; }

		}

		private bool ValidateSinglePath(ref string path) {

			if (!File.Exists(Path.Combine(Root, path))) {

				// Only the file name is replaced and the folder part of the configured path is
				// kept, e.g. BeamerModule\Old.exe can become BeamerModule\Found.exe.
				string exe = FindExe(Path.Combine(Root, Path.GetDirectoryName(path)));

				if (!string.IsNullOrEmpty(exe)) { path = Path.Combine(Path.GetDirectoryName(path), exe); }
				else {
					DaltabexCentralController.Instance.SystemFilesAreMissing();
					return false;
				}
			}

			return true;

		}

		private string FindExe(string folder) {

			if (!Directory.Exists(folder)) { return string.Empty; }

			foreach(string filename in Directory.GetFiles(folder)) {

				// Takes the first .exe whose name contains neither Launcher nor CrashHandler, in
				// the order GetFiles returns them.
				if (Path.GetExtension(filename) == ".exe" && !Path.GetFileName(filename).Contains("Launcher") && !Path.GetFileName(filename).Contains("CrashHandler")) { return Path.GetFileName(filename); }

			}

			return string.Empty;

		}

		/// <summary>
		/// XmlSerializer uses this parameterless constructor, so these values are the defaults for
		/// any field the file leaves out.
		/// </summary>
		public PathContainer() {

			DetectionSoftware = "DetectionSoftware" + Path.DirectorySeparatorChar + "InteractiveSurfaceDetectionSoftware.exe";
			CallibrationAid = "CallibrationAid" + Path.DirectorySeparatorChar + "CallibrationAid.exe";
			LocalMenu = "LocalMenu" + Path.DirectorySeparatorChar + "Daltabex.exe";
			BeamerModule = "BeamerModule" + Path.DirectorySeparatorChar + "ProjectorModule.exe";
			IsTestSetup = true;
			DMXAddress = "192.168.0.10";

		}

	}

}
