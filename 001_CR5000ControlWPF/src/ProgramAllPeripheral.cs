/*
 * Holds a peripheral type, defaulting to All, and a completion flag starting false; both stay
 * settable after construction.
 */
using ccTalk;

namespace CR5000ControlWPF {
	public class ProgramAllPeripheral{
		private peripheralTypes _pty = peripheralTypes.All;
		private bool _cmp = false;

		public peripheralTypes peripheralType {
			get { return _pty; }
			set { _pty = value; }
		}

		public bool complete {
			get { return _cmp;}
			set{ _cmp = value;}
		}

		/// <summary>
		/// Keeps the All default for peripheralType.
		/// </summary>
		public ProgramAllPeripheral() {
		}

		public ProgramAllPeripheral(peripheralTypes peripheralType) {
			_pty = peripheralType;
		}

	}

}
