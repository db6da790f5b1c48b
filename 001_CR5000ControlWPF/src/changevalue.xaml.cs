/*
 * Lets the user pick a new coin ID for one CR5000 hopper over ccTalk. The constructor turns the
 * peripheral type into a hopper number and opens the HID device whose serial number is saved in
 * settings. If that works, it fills the combo box with generic coin IDs read from the acceptor,
 * leaving out coins already held by other hoppers and this hopper's current value. The update
 * button checks the fitted hoppers again before it writes the ID and closes with DialogResult
 * true. Any connection error disables the update button instead.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Resources;
using System.Windows.Controls.Primitives;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Xml.Schema;
using System.Windows.Shell;

namespace CR5000ControlWPF
{
	public partial class ChangeValue : Window
	{
		/// <summary>
		/// Hopper number 1–4, used only in the prompt label; any non-hopper peripheral type leaves
		/// it 0.
		/// </summary>
		private int _hop = 0;
		/// <summary>
		/// Stays null when the device cannot be found or opened; code that uses it runs only when
		/// _err is empty.
		/// </summary>
		private ccTalk.clsCCTalk _cct = null;
		/// <summary>
		/// Connection errors gathered in the constructor; if any exist, the update button is
		/// disabled.
		/// </summary>
		private List<string> _err = new List<string>();
		private ccTalk.peripheralTypes _pty = ccTalk.peripheralTypes.All;

		public ChangeValue(ccTalk.peripheralTypes peripheralType)
		{
			this.InitializeComponent();

			this._pty = peripheralType;
			switch (this._pty)
			{
				case ccTalk.peripheralTypes.HOPPER_1:
					this._hop = 1;
					break;
				case ccTalk.peripheralTypes.HOPPER_2:
					this._hop = 2;
					break;
				case ccTalk.peripheralTypes.HOPPER_3:
					this._hop = 3;
					break;
				case ccTalk.peripheralTypes.HOPPER_4:
					this._hop = 4;
					break;
			}

			// An empty saved serial number counts as no device chosen.
			if (CR5000ControlWPF.Properties.Settings.Default.lastDeviceSerialNumber != string.Empty)
			{
				HID.HIDDeviceInfo _hid = ccTalk.clsCCTalkSupport.getDeviceBySerialNumber(CR5000ControlWPF.Properties.Settings.Default.lastDeviceSerialNumber);
				if (_hid != null)
				{
					HID.HIDDevice _hd = new HID.HIDDevice();
					if (_hd.Open(_hid))
						this._cct = new ccTalk.clsCCTalk(_hd);
					else
						this._err.Add("Could not open CR5000 connection.");
				}
				else
				{
					this._err.Add("Could not connect to CR5000. (Could not find HID)");
				}
			}
			else
			{
				this._err.Add("Could not connect to CR5000. (No HID)");
			}

			// D2 pads the number, so hopper 3 shows as "03".
			this.lblConfirm.Content = string.Format("Select a new coin to assign to hopper {0:D2}:", this._hop);

			if (this._err.Count > 0)
			{
				foreach (string e in this._err)
				{
					this.lblError.Content += e + " ";
				}
				this.btnUpdate.IsEnabled = false;
			}

			// The device is queried only when there were no errors, because _cct is set only in
			// that case.
			if (this._err.Count == 0)
			{
				string curValue = this._cct.getPeripheralHopperExtendedCoinID(this._pty);
				this.cmbAssign.Items.Clear();
				// Placeholder entry; btnUpdate_Click rejects any selection that starts with "[".
				this.cmbAssign.Items.Add("[select]");
				foreach (string v in this.buildCoinSpecList(curValue, this._pty))
					this.cmbAssign.Items.Add(v);
			}
		}

		private List<string> buildCoinSpecList(string currentValue, ccTalk.peripheralTypes currentPeripheral)
		{
			List<string> vals = new List<string>();
			List<string> hopcoins = new List<string>();

			// Gathers the IDs of the other three hoppers; this hopper's own ID is removed later,
			// in makeGenericIDList.
			if (currentPeripheral != ccTalk.peripheralTypes.HOPPER_1)
				hopcoins.Add(this._cct.getPeripheralHopperExtendedCoinID(ccTalk.peripheralTypes.HOPPER_1));
			if (currentPeripheral != ccTalk.peripheralTypes.HOPPER_2)
				hopcoins.Add(this._cct.getPeripheralHopperExtendedCoinID(ccTalk.peripheralTypes.HOPPER_2));
			if (currentPeripheral != ccTalk.peripheralTypes.HOPPER_3)
				hopcoins.Add(this._cct.getPeripheralHopperExtendedCoinID(ccTalk.peripheralTypes.HOPPER_3));
			if (currentPeripheral != ccTalk.peripheralTypes.HOPPER_4)
				hopcoins.Add(this._cct.getPeripheralHopperExtendedCoinID(ccTalk.peripheralTypes.HOPPER_4));

			bool needToAdd = false;
			string suppval = string.Empty;

			// Reads acceptor positions 1 through 16.
			for (int cv = 1; cv < 17; cv++)
			{
				needToAdd = true;
				suppval = this._cct.getCoinIDDirectFromAcceptor(cv);
				// IDs that start with "." after trimming are not offered.
				if (suppval.Trim().Substring(0, 1) != ".")
				{
					foreach (string h in hopcoins)
						if (suppval.Substring(0, 5).ToUpper() == h.Substring(0, 5).ToUpper()) needToAdd = false;

					if (needToAdd) vals.Add(suppval);
				}
			}

			vals = this.makeGenericIDList(vals, currentValue);

			return vals;
		}

		/// <summary>
		/// Turns each ID longer than five characters into its uppercased first five plus "*", so
		/// "AB123X" becomes "AB123*". It keeps the first entry for each prefix, drops the current
		/// value (ignoring case) and drops IDs of five characters or fewer.
		/// </summary>
		private List<string> makeGenericIDList(List<string> values, string currentValue)
		{
			List<string> newVals = new List<string>();
			bool valFound = false;

			foreach (string v in values)
			{
				valFound = false;

				if (v.Length > 5)
				{
					foreach (string vv in newVals)
						if (vv.Substring(0, 5).ToLower() == v.Substring(0, 5).ToLower())
						{
							valFound = true;
							break;
						}

					if ((valFound == false) &&
						(string.Format("{0}*", v.Substring(0, 5).ToUpper()) != currentValue.ToUpper()))
						newVals.Add(string.Format("{0}*", v.Substring(0, 5).ToUpper()));
				}
			}

			return newVals;
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
			this.Close();
		}

		private void btnUpdate_Click(object sender, RoutedEventArgs e)
		{
			// Null keeps the dialog open; only a successful write sets true and closes it.
			this.DialogResult = null;
			string newVal = this.cmbAssign.SelectedItem == null ? string.Empty : this.cmbAssign.SelectedItem.ToString();
			if (newVal.Length > 0)
			{
				if (newVal.Substring(0, 1) != "[")
				{
					//Check if selected ID is already on another hopper
					if (this.checkHopperCoinSelectionValid(this._pty, newVal.Trim()))
					{
						if (this._cct.setHopperCoinID(this._pty, newVal.Trim()))
						{
							this.lblError.Content = "Coin ID updated.";
							this.DialogResult = true;
							this.Close();
						}
						else
							this.lblError.Content = "Failed to update Coin ID.";
					}
					else
						this.lblError.Content = "The selected Coin ID is already assigned to another hopper.";
				}
				else
				{
					this.lblError.Content = "You must select a new Coin ID.";
				}
			}
			else
			{
				this.lblError.Content = "You must select a new Coin ID.";
			}
		}

		/// <summary>
		/// Checks hoppers 1 to 4 in order and stops at the first clash.
		/// </summary>
		private bool checkHopperCoinSelectionValid(ccTalk.peripheralTypes pertype, string selectedValue)
		{
			bool hopvalid = true;
			if (!this.checkSingleHopperSelectionValid(pertype, ccTalk.peripheralTypes.HOPPER_1, selectedValue)) hopvalid = false;
			if (hopvalid)
			{
				if (!this.checkSingleHopperSelectionValid(pertype, ccTalk.peripheralTypes.HOPPER_2, selectedValue)) hopvalid = false;
			}
			if (hopvalid)
			{
				if (!this.checkSingleHopperSelectionValid(pertype, ccTalk.peripheralTypes.HOPPER_3, selectedValue)) hopvalid = false;
			}
			if (hopvalid)
			{
				if (!this.checkSingleHopperSelectionValid(pertype, ccTalk.peripheralTypes.HOPPER_4, selectedValue)) hopvalid = false;
			}

			return hopvalid;
		}

		private bool checkSingleHopperSelectionValid(ccTalk.peripheralTypes pertype, ccTalk.peripheralTypes hopper, string selectedValue)
		{
			bool hopvalid = true;

			// Skips the hopper being edited and hoppers that are not fitted. The match is the
			// whole ID ignoring case, unlike the five-character prefix used when the list is
			// built.
			if (pertype != hopper)
			{
				if (this._cct.isPeripheralDeviceFitted(hopper))
				{
					if (this._cct.getPeripheralHopperExtendedCoinID(hopper).ToLower() == selectedValue.ToLower()) hopvalid = false;
				}
			}

			return hopvalid;
		}
	}
}
