/*
 * Holds the list of short PINs, saved through XmlPersister under "PINs". The first two entries are
 * fixed and later ones are user-added, and every change is saved at once.
 */
using System;
using System.Collections.Generic;

#nullable disable
namespace Daltabex {
	class PINmanager {

		#region Members

		private List<short> _Pins;

		#endregion

		#region Constructor

		public PINmanager() {

			_Pins = new List<short>();

			LoadPinList();

			// XmlPersister.Load can set the list to null, so a seeded list is built and saved
			// here.
			if (_Pins == null) {
				_Pins = new List<short>();
				_Pins.Add(9876);
				_Pins.Add(9876);
				SavePinList();
			}

		}

		#endregion

		#region Methods

		public List<short> GetPINs() {

			return _Pins;

		}
		public void ClearUserPINs() {

			_Pins.RemoveRange(2, _Pins.Count - 2);
			SavePinList();
		}
		/// <summary>
		/// Returns 0 when the PIN is absent. Returns 1 when its first occurrence sits at index 0 or
		/// 1 (fixed), and 2 from index 2 on (user-added).
		/// </summary>
		private byte CheckPIN(short pin) {

			if (_Pins.Contains(pin)) {
				if (_Pins.IndexOf(pin) > 1) { return 2; }
				else { return 1; }
			}
			return 0;

		}
		public bool RemovePIN(short pin) {

			if (CheckPIN(pin) == 2) { //PIN is present and not hardcoded
				_Pins.Remove(pin);
				SavePinList();
				return true;
			}
			return false;
		}
		public bool AddPIN(short pin) {

			if (CheckPIN(pin) == 0) { //Pin is not known yet
				_Pins.Add(pin);
				SavePinList();
				return true;
			}
			return false;
		}

		private void SavePinList() {

			XmlPersister.Save(string.Empty, "PINs", ref _Pins);

		}

		private void LoadPinList() {

			XmlPersister.Load(string.Empty, "PINs", ref _Pins);

		}

		#endregion

	}

}
