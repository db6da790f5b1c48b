/*
 * Bundles a file path with either a peripheral type or a channel; each constructor sets only one,
 * leaving the other at its default.
 */
using ccTalk;

namespace CR5000ControlWPF { 
	public class ProgramArguments{

		private string _fp = string.Empty;
		public string filepath {
			get{ return _fp;}
			set { _fp = value;}
		}

		private peripheralTypes _pt = peripheralTypes.All;
		public peripheralTypes peripheralType {
			get { return _pt; }
			set { _pt = value; }
		}

		private int _chn = 0;
		public int channel {
			get { return _chn; }
			set { _chn = value; }
		}

		public ProgramArguments(string filepath, peripheralTypes peripheralType) {
			_fp = filepath;
			_pt = peripheralType;
		}

		/// <summary>
		/// Here peripheralType stays All, and channel replaces its zero default.
		/// </summary>
		public ProgramArguments(string filepath, int channel) {
			_fp = filepath;
			_chn = channel;
		}
		

	}

}
