using System.Collections.Generic;

using HID;

namespace ccTalk
{
    #region start class clsCCTalkSupport

    /// <summary>
    /// adds functionality to the CCTalk support.
    /// </summary>
    public static class clsCCTalkSupport
    {
        /// <summary>
        /// Finds the HIDDeviceInfo based on serial number
        /// </summary>
        /// <param name="serialNumber">serial number of the device found</param>
        /// <returns>The device, if found, else null</returns>
      public static HIDDeviceInfo getDeviceBySerialNumber(string serialNumber)
        {
            // This stays null when no connected device matches.
            HIDDeviceInfo hidDev = null;
            // Browse the USB and build a list of all the devices connected
            List<HIDDeviceInfo> devices = HIDBrowseDevices.Browse();
            // The first match in browse order wins. The == comparison is exact and case-sensitive,
            // and a null serialNumber matches a device whose SerialNumber is null.
            foreach (HIDDeviceInfo deviceInfo in devices)
            {
                if (deviceInfo.SerialNumber == serialNumber)
                {
                    hidDev = deviceInfo;
                    break;
                }
            }
            return hidDev;
        }
    }

    #endregion
}
