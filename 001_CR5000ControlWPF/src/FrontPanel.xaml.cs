/*
 * Drives a device's front-panel LEDs over ccTalk from a WPF window, and shows each LED on screen
 * as three gradient stops. The constructor opens the HID device whose serial number was last saved
 * in settings and wraps it in a clsCCTalk. If that fails, the window still opens, but every
 * setColor call does nothing. Radio-button handlers pick a color from the last letter of the
 * button's name and call setColor, which polls the device, sends the LED command, repaints the
 * stops and arms a 500 ms timer that blanks the LED again through LEDOff. A separate 500 ms
 * heartbeat timer, started on load, blinks the controller LED, and _off/_ledOff are shared so at
 * most one LED waits to be blanked at a time.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ccTalk;

using System.Windows.Threading;

namespace CR5000ControlWPF
{
    /// <summary>
    /// Holds everything LEDOff needs to blank one LED later: its three gradient stops, the color
    /// name it was set to, its device index and the radio button to uncheck, which may be null.
    /// </summary>
    public class FrontPanelLedDescriptor
    {
        private GradientStop _stp1;
        private GradientStop _stp2;
        private GradientStop _stp3;
        private string _col = string.Empty;
        private frontPanelLEDIndex _led;
        private RadioButton _cbox;

        public GradientStop gradStop1
        {
            get { return _stp1; }
            set { _stp1 = value; }
        }

        public GradientStop gradStop2
        {
            get { return _stp2; }
            set { _stp2 = value; }
        }

        public GradientStop gradStop3
        {
            get { return _stp3; }
            set { _stp3 = value; }
        }

        public string newColor
        {
            get { return _col; }
            set { _col = value; }
        }

        public frontPanelLEDIndex frontPanelLED
        {
            get { return _led; }
            set { _led = value; }
        }

        public RadioButton checkedBox
        {
            get { return _cbox; }
            set { _cbox = value; }
        }

        public FrontPanelLedDescriptor(GradientStop gradStop1, GradientStop gradStop2, GradientStop gradStop3, string newColor, frontPanelLEDIndex frontPanelLED, RadioButton checkedBox)
        {
            _stp1 = gradStop1;
            _stp2 = gradStop2;
            _stp3 = gradStop3;
            _col = newColor;
            _led = frontPanelLED;
            _cbox = checkedBox;
        }
    }

    /// <summary>
    /// Interaction logic for FrontPanel.xaml
    /// </summary>
    public partial class FrontPanel : Window
    {
        /// <summary>
        /// Heartbeat timer that blinks the controller LED every 500 ms; null before Window_Loaded
        /// and after Window_Unloaded.
        /// </summary>
        DispatcherTimer _tim;
        /// <summary>
        /// One-shot timer that blanks the most recently lit LED; null when no LED is waiting, which
        /// is how LEDOff tells whether there is anything to do.
        /// </summary>
        DispatcherTimer _off;
        /// <summary>
        /// The LED the _off timer will blank; only read while _off is non-null.
        /// </summary>
        FrontPanelLedDescriptor _ledOff;

        /// <summary>
        /// Stays null when no device could be opened, which turns every setColor call into a no-op.
        /// </summary>
        clsCCTalk _cct = null;
        /// <summary>
        /// Connection and LED-command failure messages, appended as they happen.
        /// </summary>
        List<string> _err = new List<string>();
        /// <summary>
        /// True for the whole constructor so setColor ignores any call made before the connection
        /// attempt finishes, including calls raised during InitializeComponent.
        /// </summary>
        bool _startup = true;
        string _productName = "CRX000";

        /// <summary>
        /// ProductName is used only to build the error messages.
        /// </summary>
        public FrontPanel( string ProductName )
        {
            _startup = true;
            _productName = ProductName;

            InitializeComponent();

            // An empty saved serial number means there is nothing to look up, recorded as "No
            // HID".
            if (Properties.Settings.Default.lastDeviceSerialNumber != String.Empty)
            {
                // Null here means no attached HID has the saved serial number, recorded as "Could
                // not find HID".
                HID.HIDDeviceInfo hidInfo = clsCCTalkSupport.getDeviceBySerialNumber(Properties.Settings.Default.lastDeviceSerialNumber);

                if (hidInfo != null)
                {
                    HID.HIDDevice hdev = new HID.HIDDevice();

                    // If Open fails, _cct stays null and the panel runs without hardware.
                    if (hdev.Open( hidInfo ))
                        _cct = new clsCCTalk(hdev);
                }
                else
                {
                    _err.Add(String.Format("Could not connect to {0}. (Could not find HID)", _productName));
                }
            }
            else
            {
                _err.Add(String.Format("Could not connect to {0}. (No HID)", _productName));
            }

            // From here on setColor may talk to the device.
            _startup = false;
        }

        /// <summary>
        /// Sets one LED both on the device and on screen. Nothing happens before the constructor
        /// ends, without a connection, or when sendPoll fails. Color names are matched
        /// case-insensitively, and unrecognized names fall back to green. With ignoreTimer false, a
        /// lit LED is blanked again after 500 ms, and checkedBox is unchecked when that happens.
        /// </summary>
        void setColor(GradientStop gradStop1, GradientStop gradStop2, GradientStop gradStop3, string newColor, frontPanelLEDIndex led, bool ignoreTimer = true, RadioButton checkedBox = null)
        {
            if (!_startup && _cct != null)
            {
                if (_cct.sendPoll())
                {
                    Color clr1, clr2, clr3;
                    frontPanelLEDColor btnclr = frontPanelLEDColor.GREEN;

                    // For example "yellow" becomes "YELLOW", giving Yellow, Gold and DarkGoldenrod
                    // on screen and AMBER on the device.
                    switch (newColor.ToUpper())
                    {
                        case "GREEN":
                            {
                                clr1 = Colors.Lime;
                                clr2 = Colors.LimeGreen;
                                clr3 = Colors.DarkGreen;
                                btnclr = frontPanelLEDColor.GREEN;
                            }
                            break;

                        case "RED":
                            {
                                clr1 = Colors.OrangeRed;
                                clr2 = Colors.Red;
                                clr3 = Colors.DarkRed;
                                btnclr = frontPanelLEDColor.RED;
                            }
                            break;

                        case "YELLOW":
                            {
                                clr1 = Colors.Yellow;
                                clr2 = Colors.Gold;
                                clr3 = Colors.DarkGoldenrod;
                                btnclr = frontPanelLEDColor.AMBER;
                            }
                            break;

                        // btnclr keeps its GREEN default here, but it is never sent, because the
                        // transparent branch below does not call the device.
                        case "TRANSPARENT":
                            {
                                clr1 = Colors.Transparent;
                                clr2 = Colors.Transparent;
                                clr3 = Colors.Transparent;
                            }
                            break;

                        default:
                            {
                                clr1 = Colors.Lime;
                                clr2 = Colors.LimeGreen;
                                clr3 = Colors.DarkGreen;
                                btnclr = frontPanelLEDColor.GREEN;
                            }
                            break;
                    }

                    // Only the TRANSPARENT case sets clr1 to Transparent, so this test separates
                    // blanking from lighting.
                    if (clr1 != Colors.Transparent)
                    {
                        // The stops are repainted only after the device accepts the command, so
                        // the screen never shows a color the device refused.
                        if (_cct.setFrontPanelLED(led, btnclr))
                        {
                            gradStop1.Color = clr1;
                            gradStop2.Color = clr2;
                            gradStop3.Color = clr3;

                            if (!ignoreTimer)
                            {
                                // Turn off the LED still waiting on the previous timer
                                LEDOff(_off, EventArgs.Empty);
                                // Any LED still waiting has just been blanked and its timer
                                // stopped, so overwriting _ledOff and _off drops no pending off.
                                _ledOff = new FrontPanelLedDescriptor(gradStop1, gradStop2, gradStop3, newColor, led, checkedBox);
                                _off = new DispatcherTimer();
                                _off.Tick += new EventHandler(LEDOff);
                                // LEDOff stops this timer on its first tick, so it fires once, 500
                                // ms after the LED was lit.
                                _off.Interval = new TimeSpan(0, 0, 0, 0, 500);
                                _off.Start();
                            }
                        }
                        else
                            _err.Add(String.Format("Unable to set front panel LED ({0}) to requested color ({1}).", (int)led, (int)btnclr));
                    }
                    else
                    {
                        // Blanking only repaints the stops; no command goes to the device in this
                        // case.
                        gradStop1.Color = gradStop2.Color = gradStop3.Color = clr1;

                        // A radio button that stays checked raises no Checked event when clicked
                        // again, so unchecking it lets the same button relight the LED.
                        if (checkedBox != null)
                            checkedBox.IsChecked = false;
                    }
                }
            }
        }

        /// <summary>
        /// Runs both as the _off tick handler and directly from setColor, and the null check makes
        /// any second call do nothing. _off is cleared before setColor runs, and the TRANSPARENT
        /// request never reaches the timer code, so this cannot re-arm itself.
        /// </summary>
        void LEDOff(object sender, EventArgs e)
        {
            if (_off != null)
            {
                _off.Stop();
                _off = null;

                setColor(_ledOff.gradStop1, _ledOff.gradStop2, _ledOff.gradStop3, "TRANSPARENT", _ledOff.frontPanelLED, false, _ledOff.checkedBox);
            }
        }

        #region Window Events

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            resetLEDs();
        }

        /// <summary>
        /// Blanks all eight LEDs on screen with ignoreTimer left true, so no off timer starts, then
        /// restarts the heartbeat. An existing heartbeat is stopped first, so two never run at
        /// once.
        /// </summary>
        private void resetLEDs()
        {
            if (_tim != null)
            {
                _tim.Stop();
                _tim = null;
            }

            setColor(ledValidator1, ledValidator2, ledValidator3, "TRANSPARENT", frontPanelLEDIndex.COIN_ACCEPTOR);
            setColor(ledTransfer1, ledTransfer2, ledTransfer3, "TRANSPARENT", frontPanelLEDIndex.TRANSFER_CHAMBER_SORTER);
            setColor(ledCashbox1, ledCashbox2, ledCashbox3, "TRANSPARENT", frontPanelLEDIndex.ACTIVE_CASHBOX);
            setColor(ledController1, ledController2, ledController3, "TRANSPARENT", frontPanelLEDIndex.CONTROLLER);
            setColor(ledHopper11, ledHopper12, ledHopper13, "TRANSPARENT", frontPanelLEDIndex.HOPPER_1);
            setColor(ledHopper21, ledHopper22, ledHopper23, "TRANSPARENT", frontPanelLEDIndex.HOPPER_2);
            setColor(ledHopper31, ledHopper32, ledHopper33, "TRANSPARENT", frontPanelLEDIndex.HOPPER_3);
            setColor(ledHopper41, ledHopper42, ledHopper43, "TRANSPARENT", frontPanelLEDIndex.HOPPER_4);

            _tim = new DispatcherTimer();
            _tim.Tick += new EventHandler(heartbeat_Tick);
            _tim.Interval = new TimeSpan(0, 0, 0, 0, 500);
            _tim.Start();
        }

        /// <summary>
        /// Only the heartbeat is stopped here.
        /// </summary>
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_tim != null)
            {
                if (_tim.IsEnabled)
                    _tim.Stop();

                _tim = null;
            }
        }

        /// <summary>
        /// Toggles the controller LED on each 500 ms tick, so it is lit for one tick and blank for
        /// the next, a one-second blink. The lit color follows radControllerR and radControllerY,
        /// green otherwise. If the device refuses the color, the stops stay transparent and the
        /// next tick tries to light it again.
        /// </summary>
        void heartbeat_Tick(object sender, EventArgs e)
        {
            string btnName = "GREEN";

            if (ledController1.Color == Colors.Transparent)
            {
                if (radControllerR.IsChecked.Value) btnName = "RED";
                else if (radControllerY.IsChecked.Value) btnName = "YELLOW";
                else btnName = "GREEN";
            }
            else
                btnName = "TRANSPARENT";

            setColor(ledController1, ledController2, ledController3, btnName, frontPanelLEDIndex.CONTROLLER);
        }
        #endregion

        #region Button Events

        /// <summary>
        /// The last letter of the button's name picks the color: R gives red, Y gives yellow (AMBER
        /// on the device), anything else green; radValidatorY, for instance, ends in "Y". The LED
        /// is lit for 500 ms, then blanked and the button unchecked, and every handler below
        /// follows this pattern for its own LED.
        /// </summary>
        private void radValidator_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton btn = (RadioButton)sender;

            string btnName = "GREEN";

            if (btn.Name.Substring((btn.Name.Length - 1), 1).ToUpper() == "R") btnName = "RED";
            else if (btn.Name.Substring((btn.Name.Length - 1), 1).ToUpper() == "Y") btnName = "YELLOW";

            setColor(ledValidator1, ledValidator2, ledValidator3, btnName, frontPanelLEDIndex.COIN_ACCEPTOR, false, btn);
        }

        private void radTransfer_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton btn = (RadioButton)sender;

            string btnName = "GREEN";

            if (btn.Name.Substring((btn.Name.Length - 1), 1).ToUpper() == "R") btnName = "RED";
            else if (btn.Name.Substring((btn.Name.Length - 1), 1).ToUpper() == "Y") btnName = "YELLOW";

            setColor(ledTransfer1, ledTransfer2, ledTransfer3, btnName, frontPanelLEDIndex.TRANSFER_CHAMBER_SORTER, false, btn);
        }

        private void radCashbox_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton btn = (RadioButton)sender;

            string btnName = "GREEN";

            if (btn.Name.Substring((btn.Name.Length - 1), 1).ToUpper() == "R") btnName = "RED";
            else if (btn.Name.Substring((btn.Name.Length - 1), 1).ToUpper() == "Y") btnName = "YELLOW";

            setColor(ledCashbox1, ledCashbox2, ledCashbox3, btnName, frontPanelLEDIndex.ACTIVE_CASHBOX, false, btn);
        }

        /// <summary>
        /// Drives the same LED and stops as heartbeat_Tick, so the next heartbeat tick can blank
        /// the LED before the 500 ms off timer fires.
        /// </summary>
        private void radController_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton btn = (RadioButton)sender;

            string btnName = "GREEN";

            if (btn.Name.Substring((btn.Name.Length - 1), 1).ToUpper() == "R") btnName = "RED";
            else if (btn.Name.Substring((btn.Name.Length - 1), 1).ToUpper() == "Y") btnName = "YELLOW";

            setColor(ledController1, ledController2, ledController3, btnName, frontPanelLEDIndex.CONTROLLER, false, btn);
        }

        /// <summary>
        /// The hopper handlers differ only in the stops and index they pass: ledHopperN1 to
        /// ledHopperN3 go with HOPPER_N.
        /// </summary>
        private void radHopper1_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton btn = (RadioButton)sender;

            string btnName = "GREEN";

            if (btn.Name.Substring((btn.Name.Length - 1), 1).ToUpper() == "R") btnName = "RED";
            else if (btn.Name.Substring((btn.Name.Length - 1), 1).ToUpper() == "Y") btnName = "YELLOW";

            setColor(ledHopper11, ledHopper12, ledHopper13, btnName, frontPanelLEDIndex.HOPPER_1, false, btn);
        }

        private void radHopper2_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton btn = (RadioButton)sender;

            string btnName = "GREEN";

            if (btn.Name.Substring((btn.Name.Length - 1), 1).ToUpper() == "R") btnName = "RED";
            else if (btn.Name.Substring((btn.Name.Length - 1), 1).ToUpper() == "Y") btnName = "YELLOW";

            setColor(ledHopper21, ledHopper22, ledHopper23, btnName, frontPanelLEDIndex.HOPPER_2, false, btn);
        }

        private void radHopper3_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton btn = (RadioButton)sender;

            string btnName = "GREEN";

            if (btn.Name.Substring((btn.Name.Length - 1), 1).ToUpper() == "R") btnName = "RED";
            else if (btn.Name.Substring((btn.Name.Length - 1), 1).ToUpper() == "Y") btnName = "YELLOW";

            setColor(ledHopper31, ledHopper32, ledHopper33, btnName, frontPanelLEDIndex.HOPPER_3, false, btn);
        }

        private void radHopper4_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton btn = (RadioButton)sender;

            string btnName = "GREEN";

            if (btn.Name.Substring((btn.Name.Length - 1), 1).ToUpper() == "R") btnName = "RED";
            else if (btn.Name.Substring((btn.Name.Length - 1), 1).ToUpper() == "Y") btnName = "YELLOW";

            setColor(ledHopper41, ledHopper42, ledHopper43, btnName, frontPanelLEDIndex.HOPPER_4, false, btn);
        }

        private void btnExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        #endregion
    }
}
