using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Windows;
using System.Windows.Forms;
using System.Threading;

using System.Text;
using System.Diagnostics;
using System.IO;



using Ionic.Zip;

using SDD;
using ErrorLogger;
using HID;
using DRAROTIXUserSoftwareLicence;
using System.Linq;
namespace ccTalk
{
    /// <summary>
    /// ccTalk interface class
    /// </summary>
    public class clsCCTalk
    {
        /// <summary>
        /// Every command writes and then reads through this device, and the result is taken from
        /// its ccTalkResponse. The next command overwrites that response, so calls on one instance
        /// must not overlap. The device must be set before any command is sent.
        /// </summary>
        private HIDDevice _hid = null;
        /// <summary>
        /// ccTalk destination address
        /// </summary>
        private int _dest = (int)peripheralAddress.CONTROLLER;
        /// <summary>
        /// ccTalk source address
        /// </summary>
        private int _src = 1;

        /// <summary>
        /// Commands go to peripheralAddress.CONTROLLER unless the other constructor or destAddress
        /// sets another address.
        /// </summary>
        public clsCCTalk(HIDDevice device)
        {
            _hid = device;
        }
        
        public clsCCTalk(HIDDevice device, int destinationAddress)
        {
            _dest = destinationAddress;
            _hid = device;
        }

        public HIDDevice device
        {
            get
            {
                return _hid;
            }
            set
            {
                _hid = value;
            }
        }

        public int destAddress
        {
            get
            {
                return _dest;
            }
            set
            {
                _dest = value;
            }
        }

        public int sourceAddress
        {
            get
            {
                return _src;
            }
            set
            {
                _src = value;
            }
        }

        /// <summary>
        /// Frame layout used by every command: dest, data length, source, header, data, checksum.
        /// True only when the reply is an ACK.
        /// </summary>
        public bool sendPoll()
        {
            //Simple Poll
            byte[] packet = new byte[5];
            packet[0] = (byte)_dest; //dest
            packet[1] = 0; //length
            packet[2] = (byte)_src; //source
            packet[3] = 254; //hdr - simple poll
            // The checksum makes all bytes sum to 0 mod 256. For dest 2, length 0, src 1 and hdr
            // 254 the sum is 259, 259 % 256 = 3, so the checksum is 253.
            packet[4] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            // The reply type tells ReadCCTalk how to parse the answer into ccTalkResponse, and the
            // return statement reads the matching field.
            _hid.ReadCCTalk(ccTalkReplyType.ACK);

            return _hid.ccTalkResponse.ack;
        }

        /// <summary>
        /// Gets the equipment product code
        /// </summary>
        /// <returns>The product code of the equipment</returns>
        public string getProductID()
        {
            byte[] packet = new byte[5];
            packet[0] = (byte)_dest; //dest
            packet[1] = 0; //length
            packet[2] = (byte)_src; //source
            packet[3] = 244; //hdr - get product id
            packet[4] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.text);

            return _hid.ccTalkResponse.text;
        }

        public string getManufacturer()
        {
            byte[] packet = new byte[5];
            packet[0] = (byte)_dest; //dest
            packet[1] = 0; //length
            packet[2] = (byte)_src; //source
            packet[3] = 246; //hdr - get manufacturer
            packet[4] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.text);

            return _hid.ccTalkResponse.text;
        }

        public string getCategory()
        {
            byte[] packet = new byte[5];
            packet[0] = (byte)_dest; //dest
            packet[1] = 0; //length
            packet[2] = (byte)_src; //source
            packet[3] = 245; //hdr - get category
            packet[4] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.text);

            return _hid.ccTalkResponse.text;
        }

        public string getBuildCode()
        {
            byte[] packet = new byte[5];
            packet[0] = (byte)_dest; //dest
            packet[1] = 0; //length
            packet[2] = (byte)_src; //source
            packet[3] = 192; //hdr - get build code
            packet[4] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.text);

            return _hid.ccTalkResponse.text;
        }

        /// <summary>
        /// The reply is parsed as decimal_cummulative and returned through decimalCumulative.
        /// </summary>
        public int getSerialNumber()
        {
            byte[] packet = new byte[5];
            packet[0] = (byte)_dest; //dest
            packet[1] = 0; //length
            packet[2] = (byte)_src; //source
            packet[3] = 242; //hdr - get serial number
            packet[4] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.decimal_cummulative);

            return _hid.ccTalkResponse.decimalCumulative;
        }

        public string getSoftwareRev()
        {
            byte[] packet = new byte[5];
            packet[0] = (byte)_dest; //dest
            packet[1] = 0; //length
            packet[2] = (byte)_src; //source
            packet[3] = 241; //hdr - software revision
            packet[4] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.text);

            return _hid.ccTalkResponse.text;
        }

        public string getBootloaderRev()
        {
            byte[] packet = new byte[5];
            packet[0] = (byte)_dest; //dest
            packet[1] = 0; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0x4c; //hdr - bootloader revision
            packet[4] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.text);

            return _hid.ccTalkResponse.text;
        }

        /// <summary>
        /// The reply is parsed as comms_rev, but the result is read from the text field.
        /// </summary>
        public string getCommsRevision()
        {
            byte[] packet = new byte[5];
            packet[0] = (byte)_dest; //dest
            packet[1] = 0; //length
            packet[2] = (byte)_src; //source
            packet[3] = 4; //hdr - comms rev
            packet[4] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.comms_rev);

            return _hid.ccTalkResponse.text;
        }

        /// <summary>
        /// Returns 0 when the reply text is not an integer, because TryParse leaves year at 0.
        /// </summary>
        public int getBaseYear()
        {
            int year = 0;
            byte[] packet = new byte[5];
            packet[0] = (byte)_dest; //dest
            packet[1] = 0; //length
            packet[2] = (byte)_src; //source
            packet[3] = 170; //hdr - get base year
            packet[4] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.text);

            int.TryParse(_hid.ccTalkResponse.text, out year);
            return year;
        }

        public DateTime getCreationDate()
        {
            // A negative ccTalkBaseYear counts as not yet read. It is fetched before the date
            // request and kept on the device object. A failed read stores 0, which is never
            // fetched again.
            if (_hid.ccTalkBaseYear < 0)
                _hid.ccTalkBaseYear = getBaseYear();

            byte[] packet = new byte[5];
            packet[0] = (byte)_dest; //dest
            packet[1] = 0; //length
            packet[2] = (byte)_src; //source
            packet[3] = 196; //hdr - creation date
            packet[4] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.date);

            return _hid.ccTalkResponse.date;
        }

        public DateTime getModifiedDate()
        {
            if(_hid.ccTalkBaseYear < 0)
                _hid.ccTalkBaseYear = getBaseYear();

            byte[] packet = new byte[5];
            packet[0] = (byte)_dest; //dest
            packet[1] = 0; //length
            packet[2] = (byte)_src; //source
            packet[3] = 195; //hdr - modified date
            packet[4] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.date);

            return _hid.ccTalkResponse.date;
        }

        public bool resetDevice()
        {
            byte[] packet = new byte[5];
            packet[0] = (byte)_dest; //dest
            packet[1] = 0; //length
            packet[2] = (byte)_src; //source
            packet[3] = 1; //hdr - reset device
            packet[4] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.ACK);

            return _hid.ccTalkResponse.ack;
        }

        /// <summary>
        /// index is cast to byte, so only 0-255 reach the device.
        /// </summary>
        public string getCoinID(int index)
        {
            byte[] packet = new byte[6];
            packet[0] = (byte)_dest; //dest
            packet[1] = 1; //length
            packet[2] = (byte)_src; //source
            packet[3] = 184; //hdr - read coin id
            packet[4] = (byte)index; //indexer
            packet[5] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.text);

            return _hid.ccTalkResponse.text;
        }

        /// <summary>
        /// Always sent to address 2, whatever destAddress is.
        /// </summary>
        public string getCoinIDDirectFromAcceptor(int index)
        {
            byte[] packet = new byte[6];
            packet[0] = 2; //dest
            packet[1] = 1; //length
            packet[2] = (byte)_src; //source
            packet[3] = 184; //hdr - read coin id
            packet[4] = (byte)index; //indexer
            packet[5] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.text);

            return _hid.ccTalkResponse.text;
        }

        /// <summary>
        /// Sent to the given peripheral address instead of destAddress.
        /// </summary>
        public string getCoinID(int index, peripheralAddress peripheral)
        {
            byte[] packet = new byte[6];
            packet[0] = (byte)peripheral; //dest
            packet[1] = 1; //length
            packet[2] = (byte)_src; //source
            packet[3] = 184; //hdr - read coin id
            packet[4] = (byte)index; //indexer
            packet[5] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.text);

            return _hid.ccTalkResponse.text;
        }

        /// <summary>
        /// Gets the currency code shared by the coin ids of a peripheral
        /// </summary>
        /// <param name="ptype">The target peripheral</param>
        /// <returns>The two character currency code, "Mixed" or empty</returns>
        public string getPeripheralCurrencyName(peripheralTypes ptype)
        {
            // Any ptype other than DENOMINATOR_2 or COIN_ACCEPTOR is read from DENOMINATOR_1.
            peripheralAddress address = peripheralAddress.DENOMINATOR_1;
            if (ptype == peripheralTypes.DENOMINATOR_2)
                address = peripheralAddress.DENOMINATOR_2;
            if (ptype == peripheralTypes.COIN_ACCEPTOR)
                address = peripheralAddress.COIN_ACCEPTOR;

            string coinID = string.Empty;
            string currency = string.Empty;
            for (int loop = 0; loop < 16; loop++)
            {
                coinID = getCoinID(loop + 1, address);
                if (coinID.Length == 6)
                {
                    if (coinID.Substring(0, 1) != ".")
                    {
                        if (currency.Length == 0)
                            currency = coinID.Substring(0, 2);
                        else if (currency != coinID.Substring(0, 2))
                        {
                            currency = "Mixed";
                            break;
                        }
                    }
                }
            }
            return currency;
        }

        /// <summary>
        /// Reads the same channel from destAddress and from the three listed peripherals. Gives
        /// "Mixed" if any id differs from the first one, otherwise the shared id, which is empty
        /// when all four are empty.
        /// </summary>
        public string getCoinIDComplex(int index)
        {
            string returnValue = string.Empty;
            List<string> values = new List<string>();
            values.Add(getCoinID(index));
            values.Add(getCoinID(index, peripheralAddress.COIN_ACCEPTOR));
            values.Add(getCoinID(index, peripheralAddress.DENOMINATOR_1));
            values.Add(getCoinID(index, peripheralAddress.DENOMINATOR_2));

            for (int loop = 1; loop < values.Count; loop++)
            {
                if (values[0] != values[loop])
                {
                    returnValue = "Mixed";
                    break;
                }
            }
            if(returnValue == string.Empty)
                returnValue = values[0];

            return returnValue;
        }

        /// <summary>
        /// A reply that is not an integer gives 0, so a failed read looks the same as issue 0.
        /// </summary>
        public int getCoinIssue(int index)
        {
            int issue = 0;
            int issueCode = 0;
            byte[] packet = new byte[7];
            packet[0] = (byte)_dest; //dest
            packet[1] = 2; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0x60; //hdr - read sorter channel override status
            packet[4] = (byte)ccTalkSubHeaderMech.READ_COIN_ISSUE; //sub hdr - v3 version
            packet[5] = (byte)index; //indexer
            packet[6] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.text);

            if (int.TryParse(_hid.ccTalkResponse.text, out issueCode))
                issue = issueCode;
            return issue;
        }

        /// <summary>
        /// Always sent to address 2, whatever destAddress is.
        /// </summary>
        public int getCoinIssueDirectFromAcceptor(int index)
        {
            int issue = 0;
            int issueCode = 0;
            byte[] packet = new byte[7];
            packet[0] = 0x02; //dest
            packet[1] = 2; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0x60; //hdr - read sorter channel override status
            packet[4] = (byte)ccTalkSubHeaderMech.READ_COIN_ISSUE; //sub hdr - v3 version
            packet[5] = (byte)index; //indexer
            packet[6] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.text);

            if (int.TryParse(_hid.ccTalkResponse.text, out issueCode))
                issue = issueCode;
            return issue;
        }

        /// <summary>
        /// Uses the same extra WriteCCTalk arguments as the coin spec upload commands.
        /// </summary>
        public int getCoinIssue(int index, peripheralAddress peripheral)
        {
            int returnValue = 0;
            // TryParse sets issueValue to 0 on failure, so a failed read returns 0, not -1.
            int issueValue = -1;
            byte[] packet = new byte[7];
            packet[0] = (byte)peripheral; //dest
            packet[1] = 2; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0x60; //hdr - read sorter channel override status
            packet[4] = (byte)ccTalkSubHeaderMech.READ_COIN_ISSUE; //sub hdr - v3 version
            packet[5] = (byte)index; //indexer
            packet[6] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet, 0, 0, true, false);
            _hid.ReadCCTalk(ccTalkReplyType.text);

            if (int.TryParse(_hid.ccTalkResponse.text, out issueValue))
                returnValue = issueValue;

            return returnValue;
        }

        /// <summary>
        /// Sum of the acceptor and both denominators. A peripheral whose reply does not parse adds
        /// 0.
        /// </summary>
        public int getCombinedCoinIssue(int index)
        {
            int value = getCoinIssue(index, peripheralAddress.COIN_ACCEPTOR);
            value += getCoinIssue(index, peripheralAddress.DENOMINATOR_1);
            value += getCoinIssue(index, peripheralAddress.DENOMINATOR_2);
            return value;
        }

       

        /// <summary>
        /// Information type 0 queries whether the peripheral is fitted. Only a reply value of
        /// exactly 1 gives true; other numbers or unparsable text give false.
        /// </summary>
        public bool isPeripheralDeviceFitted(peripheralTypes peripheralType)
        {
            byte[] packet = new byte[7];
            packet[0] = (byte)_dest; //dest
            packet[1] = 2; //length
            packet[2] = (byte)_src; //source
            packet[3] = 84; //hdr - manifest
            packet[4] = (byte)peripheralType; //sub hdr - peripheral address
            packet[5] = 0; //sub hdr - manifest information type - query
            packet[6] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.decimalValue);

            int deviceFitted = 0;
            int.TryParse(_hid.ccTalkResponse.text, out deviceFitted);
            return deviceFitted == 1;
        }

        /// <summary>
        /// Each manifest command sends header 84 with the peripheral type and an information type
        /// byte. The reply type passed to ReadCCTalk decides how the answer is parsed.
        /// </summary>
        public string getPeripheralFirmware(peripheralTypes peripheralType)
        {
            byte[] packet = new byte[7];
            packet[0] = (byte)_dest; //dest
            packet[1] = 2; //length
            packet[2] = (byte)_src; //source
            packet[3] = 84; //hdr - manifest
            packet[4] = (byte)peripheralType; //sub hdr - peripheral address
            packet[5] = 1; //sub hdr - manifest information type - software revision
            packet[6] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.text);

            return _hid.ccTalkResponse.text;
        }

        public string getPeripheralBootloader(peripheralTypes peripheralType)
        {
            byte[] packet = new byte[7];
            packet[0] = (byte)_dest; //dest
            packet[1] = 2; //length
            packet[2] = (byte)_src; //source
            packet[3] = 84; //hdr - manifest
            packet[4] = (byte)peripheralType; //sub hdr - peripheral address
            packet[5] = 9; //sub hdr - manifest information type - bootloader
            packet[6] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.text);

            return _hid.ccTalkResponse.text;
        }

        public string getPeripheralProductCode(peripheralTypes peripheralType)
        {
            byte[] packet = new byte[7];
            packet[0] = (byte)_dest; //dest
            packet[1] = 2; //length
            packet[2] = (byte)_src; //source
            packet[3] = 84; //hdr - manifest
            packet[4] = (byte)peripheralType; //sub hdr - peripheral address
            packet[5] = 4; //sub hdr - manifest information type - product code
            packet[6] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.text);

            return _hid.ccTalkResponse.text;
        }

        public string getPeripheralBuildCode(peripheralTypes peripheralType)
        {
            byte[] packet = new byte[7];
            packet[0] = (byte)_dest; //dest
            packet[1] = 2; //length
            packet[2] = (byte)_src; //source
            packet[3] = 84; //hdr - manifest
            packet[4] = (byte)peripheralType; //sub hdr - peripheral address
            packet[5] = 12; //sub hdr - manifest information type - build code
            packet[6] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.text);

            return _hid.ccTalkResponse.text;
        }

        public int getPeripheralSerialNumber(peripheralTypes peripheralType)
        {
            byte[] packet = new byte[7];
            packet[0] = (byte)_dest; //dest
            packet[1] = 2; //length
            packet[2] = (byte)_src; //source
            packet[3] = 84; //hdr - manifest
            packet[4] = (byte)peripheralType; //sub hdr - peripheral address
            packet[5] = 5; //sub hdr - manifest information type - serial number number
            packet[6] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.decimal_cummulative_separators);

             return _hid.ccTalkResponse.decimalCumulative;
        }

       

        public string getPeripheralHopperExtendedCoinID(peripheralTypes peripheralType)
        {
            byte[] packet = new byte[7];
            packet[0] = (byte)_dest; //dest
            packet[1] = 2; //length
            packet[2] = (byte)_src; //source
            packet[3] = 84; //hdr - manifest
            packet[4] = (byte)peripheralType; //sub hdr - peripheral address
            packet[5] = 7; //sub hdr - manifest information type - hopper extended coin string
            packet[6] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.text);

            return _hid.ccTalkResponse.text;
        }

        

        public int getPeripheralHopperCapacity(peripheralTypes peripheralType)
        {
            byte[] packet = new byte[7];
            packet[0] = (byte)_dest; //dest
            packet[1] = 2; //length
            packet[2] = (byte)_src; //source
            packet[3] = 84; //hdr - manifest
            packet[4] = (byte)peripheralType; //sub hdr - peripheral address
            packet[5] = 8; //sub hdr - manifest information type - hopper capacity
            packet[6] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.decimal_cummulative_separators);

            return _hid.ccTalkResponse.decimalCumulative;
        }


        public ccTalkLevelSensor getPeripheralLevelSensor(peripheralTypes peripheralType)
        {
            byte[] packet = new byte[7];
            packet[0] = (byte)_dest; //dest
            packet[1] = 2; //length
            packet[2] = (byte)_src; //source
            packet[3] = 84; //hdr - manifest
            packet[4] = (byte)peripheralType; //sub hdr - peripheral address
            packet[5] = 6; //sub hdr - manifest information type - level sensor
            packet[6] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.level_sensor);

            return _hid.ccTalkResponse.level_sensor;
        }

        /// <summary>
        /// Gets the reply type expected for a manifest information type
        /// </summary>
        /// <param name="informationType">The manifest information type</param>
        /// <returns>The expected reply type</returns>
        private ccTalkReplyType peripheralInformationTypeReturnValue(manifestInformationTypes informationType)
        {
            ccTalkReplyType returnValue = ccTalkReplyType.none;
            switch (informationType)
            {
                case manifestInformationTypes.QUERY_FITTED:
                    returnValue = ccTalkReplyType.decimalValue;
                    break;
                case manifestInformationTypes.SOFTWARE_REVISION:
                    returnValue = ccTalkReplyType.text;
                    break;
                case manifestInformationTypes.MANUFACTURER_ID:
                    returnValue = ccTalkReplyType.text;
                    break;
                case manifestInformationTypes.EQUIPMENT_CATEGORY:
                    returnValue = ccTalkReplyType.text;
                    break;
                case manifestInformationTypes.PRODUCT_CODE:
                    returnValue = ccTalkReplyType.text;
                    break;
                case manifestInformationTypes.SERIAL_NO:
                    returnValue = ccTalkReplyType.decimal_cummulative_separators;
                    break;
                case manifestInformationTypes.LEVEL_SENSOR:
                    returnValue = ccTalkReplyType.decimalValue;
                    break;
                case manifestInformationTypes.HOPPER_EXTENDED_COIN_ID:
                    returnValue = ccTalkReplyType.text;
                    break;
                case manifestInformationTypes.HOPPER_CAPACITY:
                    returnValue = ccTalkReplyType.decimal_cummulative_separators;
                    break;
                case manifestInformationTypes.BOOTLOADER_REVISION:
                    returnValue = ccTalkReplyType.text;
                    break;
                case manifestInformationTypes.HOPPER_TYPE:
                    returnValue = ccTalkReplyType.decimalValue;
                    break;
                case manifestInformationTypes.DATABASE_VERSION:
                    returnValue = ccTalkReplyType.decimalValue;
                    break;
                case manifestInformationTypes.BUILD_CODE:
                    returnValue = ccTalkReplyType.text;
                    break;
                case manifestInformationTypes.PCB_ID:
                    returnValue = ccTalkReplyType.decimalValue;
                    break;
            }
            return returnValue;
        }

        /// <summary>
        /// The reply is seconds since 1970 with no time zone applied, so 86400 gives one day after
        /// the epoch.
        /// </summary>
        public System.DateTime getRealTimeClock()
        {
            byte[] packet = new byte[5];
            packet[0] = (byte)_dest; //dest
            packet[1] = 0; //length
            packet[2] = (byte)_src; //source
            packet[3] = 115; //hdr - get RTC
            packet[4] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.decimal_cummulative);
            //convert the seconds since 1970 bac to a DateTime Value
            return (new DateTime(1970, 1, 1, 0, 0, 0)).AddSeconds(_hid.ccTalkResponse.decimalCumulative);
        }

        /// <summary>
        /// Same request as getRealTimeClock, but returns the seconds count unconverted.
        /// </summary>
        public int getRealTimeClockRaw()
        {
            byte[] packet = new byte[5];
            packet[0] = (byte)_dest; //dest
            packet[1] = 0; //length
            packet[2] = (byte)_src; //source
            packet[3] = 115; //hdr - get RTC
            packet[4] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.decimal_cummulative);
            return _hid.ccTalkResponse.decimalCumulative;
        }

        /// <summary>
        /// Sends all four bytes of unixtime in BitConverter order, which puts the low byte first on
        /// little-endian hosts.
        /// </summary>
        public bool setRealTimeClock(uint unixtime)
        {
            //seconds from 1970
            byte[] data = BitConverter.GetBytes(unixtime);

            byte[] packet = new byte[9];
            packet[0] = (byte)_dest; //dest
            packet[1] = 0x04; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0x74; //hdr - set RTC
            for (int loop = 0; loop < 4; loop++)
                packet[4+loop] = data[loop]; //data
            packet[8] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.ACK);

            return _hid.ccTalkResponse.ack;
        }

        /// <summary>
        /// hopperID is cast to byte and sent as the only data byte.
        /// </summary>
        public int getHopperBalance(int hopperID)
        {
            byte[] packet = new byte[6];
            packet[0] = (byte)_dest; //dest
            packet[1] = 1; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0x77; //hdr - get variable set
            packet[4] = (byte)hopperID; //data
            packet[5] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.hopper_balance);
            return _hid.ccTalkResponse.decimalCumulative;
        }

        /// <summary>
        /// HOPPER_1 to HOPPER_4 map to ids 1-4. Any other peripheral type sends 0.
        /// </summary>
        public int getHopperBalance(peripheralTypes peripheralType)
        {
            byte hopperID = 0;
            switch(peripheralType)
            {
                case peripheralTypes.HOPPER_1:
                    hopperID = 1;
                    break;
                case peripheralTypes.HOPPER_2:
                    hopperID=2;
                    break;
                case peripheralTypes.HOPPER_3:
                    hopperID=3;
                    break;
                case peripheralTypes.HOPPER_4:
                    hopperID=4;
                    break;
            }


            byte[] packet = new byte[6];
            packet[0] = (byte)_dest; //dest


            packet[1] = 1; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0x77; //hdr - get variable set
            packet[4] = (byte)hopperID; //data
            packet[5] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.hopper_balance);
            return _hid.ccTalkResponse.decimalCumulative;
        }

        /// <summary>
        /// Length 3 is the hopper id plus the two low bytes of value, so only the low 16 bits are
        /// sent: 70000 goes out as 4464.
        /// </summary>
        public bool setHopperBalance(int hopperID, int value)
        {
            byte[] data = BitConverter.GetBytes(value);

            byte[] packet = new byte[8];
            packet[0] = (byte)_dest; //dest
            packet[1] = 0x03; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0x78; //hdr - set variable set
            packet[4] = (byte)hopperID; //Hopper ID
            for (int loop = 0; loop < 2; loop++)
                packet[5+loop] = data[loop]; //data
            packet[7] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.ACK);
            return _hid.ccTalkResponse.ack;
        }

        public int getCashboxValue()
        {
            byte[] packet = new byte[5];
            packet[0] = (byte)_dest; //dest
            packet[1] = 0; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0x75; //hdr - get value of cashbox
            packet[4] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.decimal_cummulative);

            return _hid.ccTalkResponse.decimalCumulative;
        }

        /// <summary>
        /// Sets the cash box value
        /// </summary>
        /// <param name="value">A value representing the cash in the box.</param>
        /// <returns></returns>
        public bool setCashboxValue(int value)
        {
            byte[] data = BitConverter.GetBytes(value);

            byte[] packet = new byte[9];
            packet[0] = (byte)_dest; //dest
            packet[1] = 0x04; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0x76; //hdr - set value of cashbox
            for (int loop = 0; loop < 4; loop++)
                packet[4 + loop] = data[loop]; //data
            packet[8] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.ACK);

            return _hid.ccTalkResponse.ack;
        }

        /// <summary>
        /// Length 0x0A is the address, the sub-command and 8 characters. Encoding.ASCII turns
        /// characters outside ASCII into '?'. A null coinID throws.
        /// </summary>
        public bool setHopperCoinID(peripheralTypes peripheralType, string coinID)
        {
            //coin id must be 8 characters long, space pad it if its too short, it will just be trunkated if it's too long
            byte[] packet = new byte[15];
            byte[] data = System.Text.Encoding.ASCII.GetBytes(coinID.PadRight(8,' '));

            packet[0] = (byte)_dest; //dest
            packet[1] = 0x0A; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0x4D; //hdr - upload header
            packet[4] = (byte)peripheralType; //address
            packet[5] = 0x01; //set coin id
            for (int loop = 0; loop < 8; loop++)
                packet[6 + loop] = data[loop]; //data
            packet[14] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.ACK);

            return _hid.ccTalkResponse.ack;
        }

        /// <summary>
        /// Enumerates the HID interface and opens the connection in a new device object
        /// </summary>
        /// <param name="serialNumberHID">The serial number of the target HID device</param>
        public void enumerateHID(string serialNumberHID)
        {
            HIDDeviceInfo hidInfo = clsCCTalkSupport .getDeviceBySerialNumber(serialNumberHID);
            if(hidInfo != null)
            {
                _hid = new HIDDevice();
                _hid.Open(hidInfo);
            }
        }

        /// <summary>
        /// True only when the raw reply has more than five bytes and byte 5 is 1. A short or empty
        /// reply gives false.
        /// </summary>
        public bool isPeripheralProgrammable(peripheralTypes peripheralType)
        {
            byte[] packet = new byte[6];
            packet[0] = (byte)_dest; //dest
            packet[1] = 1; //length
            packet[2] = (byte)_src; //source
            packet[3] = 141; //hdr - is peripheral programmable
            packet[4] = (byte)peripheralType; //data
            packet[5] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.none);
            return _hid.ccTalkResponse.rawData.Length > 5 && _hid.ccTalkResponse.rawData[5] == 1;
        }

        #region Program Device Firmware

        /// <summary>
        /// Steps: prepare with 0x8b, then optionally wait usbResetTimer ms and reopen the HID
        /// device by its serial number, then send the file in 128-byte blocks with 0x8c, then send
        /// the end command 0x8a. Returns true only if the start and every block were ACKed.
        /// </summary>
        public bool programDeviceFirmware(string filepath, peripheralTypes peripheralType, int usbResetTimer = 0, bool showFeedback = true)
        {
            bool returnValue = false;
            bool isError = false;

            byte[] packet;
            byte[] file = File.ReadAllBytes(filepath);
            int fileRemainingSize = file.Length;
            int blockLength = 128;

            if(programDeviceFirmwareStart(peripheralType))
            {
                if (usbResetTimer > 0)
                {
                    string currentHIDSerialNumber = _hid.serialNumberHID;
                    Thread.Sleep(usbResetTimer);
                    enumerateHID(currentHIDSerialNumber);
                }


                int blockCount = 0;
                int blockIndex = 0;
                int fileIndex = 0;
                byte[] fileBlock = new byte[128];

                // For a 1000-byte file: 1000 / 128 = 7, plus 2 gives 9. Eight blocks are sent, and
                // the end command raises no progress event, so progress reaches 8 of 9.
                int totalNumberOfBlocks = (fileRemainingSize / 128) + 2; //add one for the last smaller block and another one for the end command
                int currentBlockNumber = 0;

                do
                {
                    //Check the file size and work out the size of the block to be programmed
                    if (fileRemainingSize >= 128)
                    {
                        fileRemainingSize -= 128;
                        fileBlock = new byte[130];
                        blockLength = 128;
                    }
                    else
                    {
                        fileBlock = new byte[fileRemainingSize + 2];
                        blockLength = fileRemainingSize;
                        fileRemainingSize = 0;
                    }
                    //Let's add the Block number to the command
                    fileBlock[0] = (byte)blockCount;
                    fileBlock[1] = (byte)blockIndex;

                    Array.Copy(file, fileIndex, fileBlock, 2, blockLength);
                    currentBlockNumber++;



                    packet = new byte[5 + fileBlock.Length];
                    packet[0] = (byte)_dest; //dest
                    // Block data plus the two counter bytes, at most 130, so it fits the length
                    // byte.
                    packet[1] = (byte)fileBlock.Length; //length
                    packet[2] = (byte)_src; //source
                    packet[3] = 0x8c; //hdr - program device data
                    for (int loop = 0; loop < fileBlock.Length; loop++)
                        packet[4 + loop] = fileBlock[loop];
                    packet[packet.Length - 1] = buildSimpleCCTalkChecksum(packet);

                    // The last argument is true only when programming the controller itself.
                    _hid.WriteCCTalk(packet, 0, 0, true, peripheralType == peripheralTypes.CONTROLLER);
                    _hid.ReadCCTalk(ccTalkReplyType.ACK);

                    // first packet always seems to be rejected with unknown command so write it again
                    if (_hid.ccTalkResponse.rawData.Length == 0)
                    {
                        _hid.WriteCCTalk(packet, 0, 0, true, peripheralType == peripheralTypes.CONTROLLER);
                        _hid.ReadCCTalk(ccTalkReplyType.ACK);
                    }
                    

                    // The counters and fileIndex advance only on an ACK. A NAK, or an empty reply
                    // after the one retry, ends the loop, and the end command is not sent.
                    if(_hid.ccTalkResponse.ack)
                    {
                        blockIndex++;
                        if (blockIndex == 256)
                        {
                            blockIndex = 0;
                            blockCount++;
                        }
                        fileIndex += 128;
                        if (showFeedback)
                        {
                            OnProgramProgressEvent(new ProgramProgressEventArgs(currentBlockNumber, totalNumberOfBlocks));
                            
                        }
                    }
                    else
                    {
                        isError = true;
                    }
                } while (fileRemainingSize > 0 && !isError);

                // programDeviceFirmwareEnd always returns true, so success depends only on the
                // start and the blocks.
                if(!isError)
                {
                    if (programDeviceFirmwareEnd())
                    {
                        returnValue = true;
                        if (usbResetTimer > 0)
                        {
                            Thread.Sleep(usbResetTimer);
                        }
                    }
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Same upload as programDeviceFirmware, after a one-second pause. The result names the
        /// phase that failed.
        /// </summary>
        public firmwareProgramFeedback programDeviceFirmwareWithFeedback(string filepath, peripheralTypes peripheralType, int usbResetTimer = 0, bool showFeedback = true)
        {
            firmwareProgramFeedback returnValue = firmwareProgramFeedback.OK;
            bool isError = false;

            byte[] packet;
            byte[] file = File.ReadAllBytes(filepath);
            int fileRemainingSize = file.Length;
            int blockLength = 128;

            Thread.Sleep(1000);
            if (programDeviceFirmwareStart(peripheralType))
            {
                if (usbResetTimer > 0)
                {
                    string currentHIDSerialNumber = _hid.serialNumberHID;
                    Thread.Sleep(usbResetTimer);
                    enumerateHID(currentHIDSerialNumber);
                }


                int blockCount = 0;
                int blockIndex = 0;
                int fileIndex = 0;
                byte[] fileBlock = new byte[128];

                int totalNumberOfBlocks = (fileRemainingSize / 128) + 2; //add one for the last smaller block and another one for the end command
                int currentBlockNumber = 0;

                do
                {
                    //Check the file size and work out the size of the block to be programmed
                    if (fileRemainingSize >= 128)
                    {
                        fileRemainingSize -= 128;
                        fileBlock = new byte[130];
                        blockLength = 128;
                    }
                    else
                    {
                        fileBlock = new byte[fileRemainingSize + 2];
                        blockLength = fileRemainingSize;
                        fileRemainingSize = 0;
                    }
                    //Let's add the Block number to the command
                    fileBlock[0] = (byte)blockCount;
                    fileBlock[1] = (byte)blockIndex;

                    Array.Copy(file, fileIndex, fileBlock, 2, blockLength);
                    currentBlockNumber++;



                    packet = new byte[5 + fileBlock.Length];
                    packet[0] = (byte)_dest; //dest
                    packet[1] = (byte)fileBlock.Length; //length
                    packet[2] = (byte)_src; //source
                    packet[3] = 0x8c; //hdr - program device data
                    for (int loop = 0; loop < fileBlock.Length; loop++)
                        packet[4 + loop] = fileBlock[loop];
                    packet[packet.Length - 1] = buildSimpleCCTalkChecksum(packet);

                    _hid.WriteCCTalk(packet, 0, 0, true, peripheralType == peripheralTypes.CONTROLLER);
                    _hid.ReadCCTalk(ccTalkReplyType.ACK);

                    // first packet always seems to be rejected with unknown command so write it again
                    if (_hid.ccTalkResponse.rawData.Length == 0)
                    {
                        _hid.WriteCCTalk(packet, 0, 0, true, peripheralType == peripheralTypes.CONTROLLER);
                        _hid.ReadCCTalk(ccTalkReplyType.ACK);
                    }


                    if (_hid.ccTalkResponse.ack)
                    {
                        blockIndex++;
                        if (blockIndex == 256)
                        {
                            blockIndex = 0;
                            blockCount++;
                        }
                        fileIndex += 128;
                        if (showFeedback)
                        {
                            OnProgramProgressEvent(new ProgramProgressEventArgs(currentBlockNumber, totalNumberOfBlocks));
                        }
                    }
                    else
                    {
                        isError = true;
                    }
                } while (fileRemainingSize > 0 && !isError);

                if (!isError)
                {
                    if (programDeviceFirmwareEnd())
                    {
                        if (usbResetTimer > 0)
                        {
                            Thread.Sleep(usbResetTimer);
                        }
                    }
                    else
                        returnValue = firmwareProgramFeedback.ERROR_AT_END;
                }
                else
                    returnValue = firmwareProgramFeedback.ERROR_IN_BLOCK;
                    
            }
            else
                returnValue = firmwareProgramFeedback.ERROR_AT_START;

            return returnValue;
        }

        
        /// <summary>
        /// If the first reply is not an ACK, the reply is read again without resending, every 500
        /// ms for up to 5250 ms. The result is the ACK state of the last read.
        /// </summary>
        private bool programDeviceFirmwareStart(peripheralTypes peripheralType)
        {
            byte[] packet = new byte[6];
            packet[0] = (byte)_dest; //dest
            packet[1] = 1; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0x8b; //hdr - prepare for device programming
            packet[4] = (byte)peripheralType; //data
            packet[5] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.ACK);

            if (!(_hid.ccTalkResponse.ack))
            {
                DateTime timeout = DateTime.Now.AddMilliseconds(5250);
                bool programOK = false;
                while (!(programOK) && DateTime.Now < timeout)
                {
                    Thread.Sleep(500);
                    _hid.ReadCCTalk(ccTalkReplyType.ACK);
                    programOK = _hid.ccTalkResponse.ack;
                }
            }
            return _hid.ccTalkResponse.ack;
        }

        /// <summary>
        /// Resends once when the reply is empty. Always returns true, whatever the reply.
        /// </summary>
        private bool programDeviceFirmwareEnd()
        {
            byte[] packet = new byte[5];
            packet[0] = (byte)_dest; //dest
            packet[1] = 0; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0x8a; //hdr - program device
            packet[4] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.ACK);

            if(_hid.ccTalkResponse.rawData.Length == 0)
            {
                _hid.WriteCCTalk(packet);
                _hid.ReadCCTalk(ccTalkReplyType.ACK);
            }

            return true;

        }
        #endregion

        #region Coin Specification

        /// <summary>
        /// Uploads the file under header 0x60 in blocks of up to 249 bytes, with a 1 s pause after
        /// each block, then ends the upload on the given channel. If a block fails, the upload is
        /// ended without a channel and false is returned.
        /// </summary>
        public bool programCoinSpec(string filepath, int channel, bool showFeedback = true)
        {
            bool returnValue = false;
            bool isError = false;
            byte[] file = File.ReadAllBytes(filepath);
            byte[] packet;
            int fileRemainingSize = file.Length;
            int blockLength = 249;
            int fileIndex = 0;
            // fileBlock is reused, but only its first blockLength bytes go into each packet, so
            // bytes left over from a longer block are never sent.
            byte[] fileBlock = new byte[249];
            // For a 600-byte file: 600 / 249 = 2, so progress is reported out of 3, with blocks of
            // 249, 249 and 102 bytes.
            int totalNumberOfBlocks = (fileRemainingSize / 249);
            int currentBlockNumber = 0;

            if (programCoinSpecStart())
            {
                do
                {
                    if (fileRemainingSize >= 249)
                    {
                        fileRemainingSize -= 249;
                    }
                    else
                    {
                        blockLength = fileRemainingSize;
                        fileRemainingSize = 0;
                    }
                    Array.Copy(file, fileIndex, fileBlock, 0, blockLength);

                    currentBlockNumber++;

                    // dest, length, source, header, sub-header, data, checksum.
                    packet = new byte[6 + blockLength];
                    packet[0] = (byte)_dest; //dest
                    // The length byte counts the sub-header plus the data: at most 250.
                    // Convert.ToByte would throw above 255.
                    packet[1] = Convert.ToByte(blockLength + 1); //length
                    packet[2] = (byte)_src; //source
                    packet[3] = 0x60; //hdr - program device data
                    packet[4] = (byte)ccTalkSubHeaderMech.UPLOAD_PACKET_DATA; //sub header
                    for (int loop = 0; loop < blockLength; loop++)
                        packet[5 + loop] = fileBlock[loop];
                    packet[packet.Length - 1] = buildSimpleCCTalkChecksum(packet);

                    _hid.WriteCCTalk(packet, 0, 0, true, false);
                    _hid.ReadCCTalk(ccTalkReplyType.ACK);

                    if (_hid.ccTalkResponse.ack)
                    {
                        fileIndex += blockLength;
                        if (showFeedback)
                            OnProgramProgressEvent(new ProgramProgressEventArgs(currentBlockNumber, totalNumberOfBlocks + 1));
                    }
                    else
                    {
                        isError = true;
                    }
                    // The pause also follows the last block and a failed block, so a 600-byte file
                    // takes at least 3 s.
                    Thread.Sleep(1000);
                } while (fileRemainingSize > 0 && !isError);

                if (!isError)
                    returnValue = programCoinSpecEnd(channel);
                else
                    programCoinSpecEndAfterError();
            }

            return returnValue;
        }


        /// <summary>
        /// Same upload as programCoinSpec, but the end command's reply is returned. The result
        /// stays UNEXPECTED_FAULT_DETECTED when the start is refused or a block fails.
        /// </summary>
        public coinProgrammingResponse programCoinSpecNew(string filepath, int channel, bool showFeedback = true)
        {
            coinProgrammingResponse returnValue = coinProgrammingResponse.UNEXPECTED_FAULT_DETECTED;
            bool isError = false;
            byte[] file = File.ReadAllBytes(filepath);
            byte[] packet;
            int fileRemainingSize = file.Length;
            int blockLength = 249;
            int fileIndex = 0;
            byte[] fileBlock = new byte[249];
            int totalNumberOfBlocks = (fileRemainingSize / 249);
            int currentBlockNumber = 0;

            if (programCoinSpecStart())
            {
                do
                {
                    if (fileRemainingSize >= 249)
                    {
                        fileRemainingSize -= 249;
                    }
                    else
                    {
                        blockLength = fileRemainingSize;
                        fileRemainingSize = 0;
                    }
                    Array.Copy(file, fileIndex, fileBlock, 0, blockLength);

                    currentBlockNumber++;

                    packet = new byte[6 + blockLength];
                    packet[0] = (byte)_dest; //dest
                    packet[1] = Convert.ToByte(blockLength + 1); //length
                    packet[2] = (byte)_src; //source
                    packet[3] = 0x60; //hdr - program device data
                    packet[4] = (byte)ccTalkSubHeaderMech.UPLOAD_PACKET_DATA; //sub header
                    for (int loop = 0; loop < blockLength; loop++)
                        packet[5 + loop] = fileBlock[loop];
                    packet[packet.Length - 1] = buildSimpleCCTalkChecksum(packet);

                    _hid.WriteCCTalk(packet, 0, 0, true, false);
                    _hid.ReadCCTalk(ccTalkReplyType.ACK);

                    if (_hid.ccTalkResponse.ack)
                    {
                        fileIndex += blockLength;
                        if (showFeedback)
                            OnProgramProgressEvent(new ProgramProgressEventArgs(currentBlockNumber, totalNumberOfBlocks + 1));
                    }
                    else
                    {
                        isError = true;
                    }
                    Thread.Sleep(1000);
                } while (fileRemainingSize > 0 && !isError);

                if (!isError)
                    returnValue = programCoinSpecEndNew(channel);
                else
                    programCoinSpecEndAfterError();
            }

            return returnValue;
        }


        /// <summary>
        /// Success is read from raw reply byte 4 being 0, not from the ACK flag. A reply shorter
        /// than 5 bytes counts as refused.
        /// </summary>
        private bool programCoinSpecStart()
        {
            byte[] packet = new byte[6];
            packet[0] = (byte)_dest; //dest
            packet[1] = 1; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0x60; //hdr - prepare for device programming
            packet[4] = (byte)ccTalkSubHeaderMech.BEGIN_PACKET_UPLOAD; //data
            packet[5] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet, 0, 0, true, false);
            _hid.ReadCCTalk(ccTalkReplyType.none);

            return _hid.ccTalkResponse.rawData.Length > 4 && _hid.ccTalkResponse.rawData[4] == 0;
        }

        /// <summary>
        /// Sends END_PACKET_UPLOAD without a channel byte, to close an upload after a failed block.
        /// </summary>
        private bool programCoinSpecEndAfterError()
        {
            byte[] packet = new byte[6];
            packet[0] = (byte)_dest; //dest
            packet[1] = 1; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0x60; //hdr - end coin spec
            packet[4] = (byte)ccTalkSubHeaderMech.END_PACKET_UPLOAD; //data
            packet[5] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet, 0, 0, true, false);
            _hid.ReadCCTalk(ccTalkReplyType.none, 10000);
            return _hid.ccTalkResponse.ack;
        }

        /// <summary>
        /// Sends END_PACKET_UPLOAD with the channel as one byte, so only 0-255 reach the device.
        /// </summary>
        private bool programCoinSpecEnd(int index)
        {
            byte[] packet = new byte[7];
            packet[0] = (byte)_dest; //dest
            packet[1] = 2; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0x60; //hdr - end coin spec
            packet[4] = (byte)ccTalkSubHeaderMech.END_PACKET_UPLOAD; //data
            packet[5] = (byte)index; //data
            packet[6] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet, 0, 0, true, false);
            _hid.ReadCCTalk(ccTalkReplyType.ACK, 10000);
            return _hid.ccTalkResponse.ack;
        }

        private coinProgrammingResponse programCoinSpecEndNew(int index)
        {
            byte[] packet = new byte[7];
            packet[0] = (byte)_dest; //dest
            packet[1] = 2; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0x60; //hdr - end coin spec
            packet[4] = (byte)ccTalkSubHeaderMech.END_PACKET_UPLOAD; //data
            packet[5] = (byte)index; //data
            packet[6] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet, 0, 0, true, false);
            _hid.ReadCCTalk(ccTalkReplyType.coin_program_end, 10000);
            return _hid.ccTalkResponse.coinProgramEnd;
        }


        /// <summary>
        /// Waits 500 ms between sending and reading. Deleting all channels waits 2000 ms.
        /// </summary>
        public bool deleteCoinSpec(int channel)
        {
            byte[] packet = new byte[7];
            packet[0] = (byte)_dest; //dest
            packet[1] = 2; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0x60; //hdr - delete coin spec
            packet[4] = (byte)ccTalkSubHeaderMech.DELETE_COIN_SPEC; //data
            packet[5] = (byte)channel; //data
            packet[6] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet, 0, 0, true, false);
            Thread.Sleep(500);
            _hid.ReadCCTalk(ccTalkReplyType.ACK);
            return _hid.ccTalkResponse.ack;
        }

        public bool deleteCoinSpecAllChannels()
        {
            byte[] packet = new byte[6];
            packet[0] = (byte)_dest; //dest
            packet[1] = 1; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0x60; //hdr - delete coin spec
            packet[4] = (byte)ccTalkSubHeaderMech.DELECT_ALL_COIN_SPECS; //data
            packet[5] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet, 0, 0, true, false);
            Thread.Sleep(2000);
            _hid.ReadCCTalk(ccTalkReplyType.ACK);
            return _hid.ccTalkResponse.ack;
        }


        public bool clearMoneyCounters()
        {
            byte[] packet = new byte[5];
            packet[0] = (byte)_dest; //dest
            packet[1] = 0; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0x7e; //hdr - clear money counters
            packet[4] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.ACK);
            return _hid.ccTalkResponse.ack;
        }

        /// <summary>
        /// Turns "all" inhibits on or off
        /// </summary>
        /// <param name="isAllEnabled">True = all set to "enabled" else all set to "disabled"</param>
        /// <returns>ACK</returns>
        public bool modifyInhibitStatus(bool isAllEnabled)
        {
            // Both bytes carry the same value, so 255 sets all 16 channel bits and 0 clears them
            // all.
            int inhibitByte1 = 0;
            if (isAllEnabled)
            {
                inhibitByte1 = 255;
            }

            byte[] packet = new byte[7];
            packet[0] = (byte)_dest; //dest
            packet[1] = 2; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0xe7; //hdr - modify inhibit status
            packet[4] = (byte)inhibitByte1; //data 1
            packet[5] = (byte)inhibitByte1; //data 2
            packet[6] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.ACK);
            return _hid.ccTalkResponse.ack;
        }

        #endregion

        #region Manage Coin

        public ccTalkActivityRegister getActivityRegister()
        {
            byte[] packet = new byte[5];
            packet[0] = (byte)_dest; //dest
            packet[1] = 0; //length
            packet[2] = (byte)_src; //source
            packet[3] = 123; //hdr - request activity register
            packet[4] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.activity_register);

            return _hid.ccTalkResponse.activityRegister;

        }


        public int requestMoneyIn()
        {
            byte[] packet = new byte[5];
            packet[0] = (byte)_dest; //dest
            packet[1] = 0; //length
            packet[2] = (byte)_src; //source
            packet[3] = 128; //hdr - requst money in
            packet[4] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.decimal_cummulative);

            return _hid.ccTalkResponse.decimalCumulative;
        }

        public int requestMoneyOut()
        {
            byte[] packet = new byte[5];
            packet[0] = (byte)_dest; //dest
            packet[1] = 0; //length
            packet[2] = (byte)_src; //source
            packet[3] = 127; //hdr - request money out
            packet[4] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.decimal_cummulative);

            return _hid.ccTalkResponse.decimalCumulative;
        }

        public ccTalkVerifyMoneyOut verifyMoneyOut()
        {
            byte[] packet = new byte[5];
            packet[0] = (byte)_dest; //dest
            packet[1] = 0; //length
            packet[2] = (byte)_src; //source
            packet[3] = 124; //hdr - verify money out
            packet[4] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.verify_money_out);

            return _hid.ccTalkResponse.verifyMoneyOut;
        }

        /// <summary>
        /// The reply is parsed as a retail fault code: its x, y and z bytes.
        /// </summary>
        public ccTalkRetailFaultCode requestRetailFaultCode()
        {
            byte[] packet = new byte[6];
            packet[0] = (byte)_dest; //dest
            packet[1] = 1; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0x64; //hdr - perform custom command
            packet[4] = (byte)ccTalkSubHeaderXchange.REQUEST_RETAIL_FAULT_CODE; //indexer
            packet[5] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.retail_fault_code);

            return _hid.ccTalkResponse.retailFaultCode;
        }

        public ccTalkNonFatalFaultCodes requestNonFaultCodes()
        {
            byte[] packet = new byte[6];
            packet[0] = (byte)_dest; //dest
            packet[1] = 1; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0x64; //hdr - perform custom command
            packet[4] = (byte)ccTalkSubHeaderXchange.REQUEST_NON_FATAL_ERROR_BUFFER; //indexer
            packet[5] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.non_fatal_fault_codes);

            return _hid.ccTalkResponse.nonFatalFaultCodes;
        }

        /// <summary>
        /// The dispense failure code is parsed with the same retail_fault_code reply type, so
        /// translateFaultCode works on it too.
        /// </summary>
        public ccTalkRetailFaultCode requestDispenseFaultCode()
        {
            byte[] packet = new byte[6];
            packet[0] = (byte)_dest; //dest
            packet[1] = 1; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0x64; //hdr - perform custom command
            packet[4] = (byte)ccTalkSubHeaderXchange.REQUEST_DISPENSE_FAILURE_CODE; //indexer
            packet[5] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.retail_fault_code);

            return _hid.ccTalkResponse.retailFaultCode;
        }

        /// <summary>
        /// Header 82, parsed as master_coin_count. requestCoinsOutByType uses the same parsing.
        /// </summary>
        public int[] requestCoinsInByType()
        {
            byte[] packet = new byte[5];
            packet[0] = (byte)_dest; //dest
            packet[1] = 0; //length
            packet[2] = (byte)_src; //source
            packet[3] = 82; //hdr - get master coin count
            packet[4] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);

            _hid.ReadCCTalk(ccTalkReplyType.master_coin_count);
            return _hid.ccTalkResponse.masterCoinCoint;
        }

        public int[] requestCoinsOutByType()
        {
            byte[] packet = new byte[6];
            packet[0] = (byte)_dest; //dest
            packet[1] = 1; //length
            packet[2] = (byte)_src; //source
            packet[3] = 100; //hdr - request coin out list
            packet[4] = (byte)ccTalkSubHeaderXchange.REQUEST_COINS_OUT_BY_TYPE; //sub hdr
            packet[5] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);

            _hid.ReadCCTalk(ccTalkReplyType.master_coin_count);
            return _hid.ccTalkResponse.masterCoinCoint; 
        }

        
        /// <summary>
        /// value is sent as four bytes, low byte first on little-endian hosts: 250 goes out as FA
        /// 00 00 00.
        /// </summary>
        public bool requestPayOut(int value)
        {

            byte[] data = BitConverter.GetBytes(value);

            byte[] packet = new byte[9];
            packet[0] = (byte)_dest; //dest
            packet[1] = 0x04; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0x7d; //pay money out 
            for (int loop = 0; loop < 4; loop++)
                packet[4 + loop] = data[loop]; //data
            packet[8] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.ACK);

            return _hid.ccTalkResponse.ack;
        }

        public string requestMasterCoinListID(int channelID)
        {
            byte[] packet = new byte[7];
            packet[0] = (byte)_dest; //dest
            packet[1] = 2; //length
            packet[2] = (byte)_src; //source
            packet[3] = 100; //hdr - read master coin list ids
            packet[4] = (byte)ccTalkSubHeaderXchange.REQUEST_MASTER_COIN_CHANNEL; //master sub hdr
            packet[5] = (byte)channelID; //data
            packet[6] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.text);

            return _hid.ccTalkResponse.text;
        }

        /// <summary>
        /// Returns six counts. Any count of 33 or more is reported as 0. All entries stay 0 when
        /// there is no reply or raw byte 2 is not 6.
        /// </summary>
        public int[] requestMagazineContents()
        {
            byte[] packet = new byte[6];
            packet[0] = (byte)_dest; //dest
            packet[1] = 1; //length
            packet[2] = (byte)_src; //source
            packet[3] = 100; //hdr - request magzaine contents
            packet[4] = (byte)ccTalkSubHeaderXchange.REQUEST_MAGAZINE_CONTENT; //data
            packet[5] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            // Cleared first, so a missing reply shows as empty instead of the previous command's
            // data, which lets the resend check below work.
            _hid.ccTalkResponse.rawData = new byte[0];
            _hid.ReadCCTalk(ccTalkReplyType.ACK);

            if (_hid.ccTalkResponse.rawData.Length == 0)
            {
                _hid.WriteCCTalk(packet);
                _hid.ReadCCTalk(ccTalkReplyType.ACK);
            }
            int[] returnArray = new int[6];

            if (_hid.ccTalkResponse.rawData.Length != 0)
            {
                if (_hid.ccTalkResponse.rawData[2] == 6)
                {
                    if (_hid.ccTalkResponse.rawData.Length == 0)
                    {
                        for (int loop = 0; loop < 6; loop++)
                            returnArray[loop] = -1;
                    }
                    else
                    {
                        for (int loop = 0; loop < 6; loop++)
                        {
                            if (_hid.ccTalkResponse.rawData[loop + 5] < 33)
                                returnArray[loop] = _hid.ccTalkResponse.rawData[loop + 5];
                            else
                                returnArray[loop] = 0;
                        }
                    }
                }
            }
            return returnArray;
        }

        /// <summary>
        /// magazine must hold at least six entries, and each one is cast to byte. The reply is read
        /// after a 500 ms wait.
        /// </summary>
        public bool dispenseFromMagazine(int[] magazine)
        {
            byte[] packet = new byte[12];
            packet[0] = (byte)_dest; //dest
            packet[1] = 7; //length
            packet[2] = (byte)_src; //source
            packet[3] = 100; //hdr - dispense from magazine
            packet[4] = (byte)ccTalkSubHeaderXchange.DISPENSE_FROM_MAGAZINE; //data
            for (int loop = 0; loop < 6; loop++)
                packet[5 + loop] = (byte)magazine[loop]; //data
            packet[11] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            Thread.Sleep(500);
            _hid.ReadCCTalk(ccTalkReplyType.ACK);
            return _hid.ccTalkResponse.ack;
        }

        /// <summary>
        /// One data byte per hopper entry. The length byte is hoppers.Length, so at most 255
        /// entries fit, and each entry is cast to byte.
        /// </summary>
        public bool dispenseFromHoppers(int[] hoppers)
        {
            byte[] packet = new byte[5 + hoppers.Length];
            packet[0] = (byte)_dest; //dest
            packet[1] = (byte)hoppers.Length; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0x55; //hdr - dispense from hopper(s)
            for (int loop = 0; loop < hoppers.Length; loop++)
                packet[4 + loop] = (byte)hoppers[loop]; //data;
            packet[4 + hoppers.Length] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            Thread.Sleep(500);
            _hid.ReadCCTalk(ccTalkReplyType.ACK);
            return _hid.ccTalkResponse.ack;
        }

        public bool primeMagazine()
        {
            byte[] packet = new byte[6];
            packet[0] = (byte)_dest; //dest
            packet[1] = 1; //length
            packet[2] = (byte)_src; //source
            packet[3] = 100; //hdr - prime magazine
            packet[4] = (byte)ccTalkSubHeaderXchange.PRIME_MAGAZINE; //data
            packet[5] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);

            _hid.ReadCCTalk(ccTalkReplyType.ACK);
            return _hid.ccTalkResponse.ack;
        }

        #endregion


        #region Sensors

        public ccTalkInputStates requestInputStates()
        {
            byte[] packet = new byte[5];
            packet[0] = (byte)_dest; //dest
            packet[1] = 0; //length
            packet[2] = (byte)_src; //source
            packet[3] = 237; //hdr - read input lines
            packet[4] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.input_lines);

            return _hid.ccTalkResponse.inputStates;
        }

        /// <summary>
        /// Waits 2 s before reading. The reply fills all 24 optos from three bytes.
        /// </summary>
        public ccTalkOptoStates requestOptoStates()
        {
            byte[] packet = new byte[5];
            packet[0] = (byte)_dest; //dest
            packet[1] = 0; //length
            packet[2] = (byte)_src; //source
            packet[3] = 236; //hdr - request opto states
            packet[4] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            Thread.Sleep(2000);
            _hid.ReadCCTalk(ccTalkReplyType.opto_states);

            return _hid.ccTalkResponse.optoStates;
        }

        /// <summary>
        /// Reads without a wait. Only the six optos in the one fast byte are filled; the rest read
        /// false.
        /// </summary>
        public ccTalkOptoStates requestOptoStatesFast()
        {
            byte[] packet = new byte[6];
            packet[0] = (byte)_dest; //dest
            packet[1] = 1; //length
            packet[2] = (byte)_src; //source
            packet[3] = 100; //hdr - read opto states fast
            packet[4] = (byte)ccTalkSubHeaderXchange.FAST_POLL_OPTO_STATES; //data
            packet[5] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.opto_states_fast);

            return _hid.ccTalkResponse.optoStates;
        }

        #endregion

        #region Motors
        /// <summary>
        /// The direction byte is the motor id itself for forward and 0 for reverse. speed is cast
        /// to byte (0-255).
        /// </summary>
        public bool operateMotors(int motorID, bool isForward, int speed)
        {
            byte[] packet = new byte[8];
            packet[0] = (byte)_dest; //dest
            packet[1] = 3; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0x92; //hdr - operate motors
            packet[4] = (byte)motorID; //data - motor id
            if (isForward)
                packet[5] = (byte)motorID; //data 
            else
                packet[5] = 0; //data
            packet[6] = (byte)speed; //data
            packet[7] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.ACK);
            return _hid.ccTalkResponse.ack;
        }
        #endregion

        #region SDD File
        /// <summary>
        /// Block 0 is read twice: once to size the buffer, and again in the loop. The buffer holds
        /// 216 bytes per block: 3456 for 16 blocks or 4752 for 22. Blocks are packed back to back
        /// at their real length, so each block must be at most 216 bytes, and short blocks leave
        /// zeros at the end.
        /// </summary>
        public byte[] readSDDFile()
        {
            byte[] block;
            int blockCounter = 0;
            int numberOfBlocks = 16;
            block = readSDDBlock(0);
            if (block.Length != 0)
            {
                // An empty first reply keeps the count at 16.
                if (block[3] > 0x01)
                    numberOfBlocks = 22;
            }
            byte[] sddFile = new byte[216 * numberOfBlocks];

            for (int loop = 0; loop < numberOfBlocks; loop++)
            {
                block = readSDDBlock(loop);
                for (int loop2 = 0; loop2 < block.Length; loop2++)
                    sddFile[loop2 + blockCounter] = block[loop2];
                blockCounter += block.Length;
            }

            return sddFile;
        }

        public byte[] readSDDBlock(int blockIndex)
        {
            byte[] packet = new byte[7];
            packet[0] = (byte)_dest; //dest
            packet[1] = 2; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0x64; //hdr - read sdd data
            packet[4] = (byte)ccTalkSubHeaderXchange.REQUEST_SDD_FILE; //sub hdr - read sdd block data
            packet[5] = (byte)blockIndex; //data
            packet[6] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.sdd_block);
            return _hid.ccTalkResponse.sddData;
        }

        #endregion

        #region Mercury

        /// <summary>
        /// Rotates the carousel to the home position
        /// </summary>
        /// <returns></returns>
        public bool parkRotor()
        {
            byte[] packet = new byte[6];
            packet[0] = (byte)_dest; //dest
            packet[1] = 1; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0x44; //hdr - park rotor
            packet[4] = 0; //data - destination 0=home, 1=overflow, 2-11=magazines
            packet[5] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.ACK);
            return _hid.ccTalkResponse.ack;
        }

        /// <summary>
        /// Gets replacement part numbers
        /// </summary>
        /// <param name="partNumberType">Part number to read</param>
        /// <returns>Requested part number</returns>
        public string requestReplacementPartNumber(serviceReportPartNumber partNumberType)
        {
            byte[] packet = new byte[7];
            packet[0] = (byte)_dest; //dest
            packet[1] = 2; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0x64; //hdr - perform custom command
            packet[4] = (byte)ccTalkSubHeaderXchange.REQUEST_REPLACEMENT_PART; //data - Replacement Part Number Header
            packet[5] = (byte)partNumberType; //data - part number  required
            packet[6] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.text);
            return _hid.ccTalkResponse.text;
        }

        /// <summary>
        /// Gets the requested service report data
        /// </summary>
        /// <param name="reportType">Requested report</param>
        /// <returns></returns>
        public byte[] requestServiceReport(serviceReportType reportType)
        {
            byte[] packet = new byte[7];
            packet[0] = (byte)_dest; //dest
            packet[1] = 2; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0x64; //hdr - perform custom command
            packet[4] = (byte)ccTalkSubHeaderXchange.REQUEST_SERVICE_REPORT; //data - Service port data - double blind
            packet[5] = (byte)reportType; //data
            packet[6] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.none);

            return _hid.ccTalkResponse.rawData;
        }

        /// <summary>
        /// Tests the solenoid pushers
        /// </summary>
        /// <param name="solenoid">The required solenoid</param>
        /// <returns></returns>
        public bool testSolenoid(solenoidValues solenoid)
        {
            byte[] packet = new byte[6];
            packet[0] = (byte)_dest; //dest
            packet[1] = 1; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0xF0; //hdr - test solenoid pushers
            packet[4] = (byte)solenoid; //solenoid to test
            packet[5] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.ACK);
            return _hid.ccTalkResponse.ack;
        }

        /// <summary>
        /// Opens the debris flap for a set time
        /// </summary>
        /// <param name="openFlap">True is the flap is to be open</param>
        /// <param name="timeout">The time before the flap returns to the shut position</param>
        /// <returns>ACK</returns>
        public bool switchDebrisFlap(bool openFlap, int timeout = 0)
        {
            // Up to 255 fits the low byte. Larger values send their low two bytes, low byte first,
            // so 300 goes out as 2C 01 and values above 65535 lose their high bits. A negative
            // value is cast to byte, so -1 sends 255.
            byte[] timer = new byte[2];
            if (timeout > 255)
                timer = BitConverter.GetBytes(timeout);
            else
            {
                timer[0] = (byte)timeout;
                timer[1] = 0;
            }
            byte[] packet = new byte[9];
            packet[0] = (byte)_dest; //dest
            packet[1] = 4; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0x64; //hdr - perform custom command
            packet[4] = (byte)ccTalkSubHeaderXchange.MODIFY_DEBRIS_FLAP; //Switch debris flap
            packet[5] = (byte)(openFlap ? 1 : 0); //Open/close
            packet[6] = timer[0]; //timeout lsb
            packet[7] = timer[1];
            packet[8] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.ACK);
            return _hid.ccTalkResponse.ack;
        }

        /// <summary>
        /// Sets the state/colour of the front panel LEDs
        /// </summary>
        /// <param name="led">The LED to be modified</param>
        /// <param name="color">The new colour</param>
        /// <returns>ACK</returns>
        public bool setFrontPanelLED(frontPanelLEDIndex led, frontPanelLEDColor color)
        {
            byte[] packet = new byte[8];
            packet[0] = (byte)_dest; //dest
            packet[1] = 3; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0x64; //hdr - perform custom command
            packet[4] = (byte)ccTalkSubHeaderXchange.SET_FRONT_PANEL_LED; //Set front panel LED
            packet[5] = (byte)led; //Led index
            packet[6] = (byte)color; //LED colour
            packet[7] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.ACK);
            return _hid.ccTalkResponse.ack;
        }

        /// <summary>
        /// Sets the host ID values.
        /// NOTE: Values are space padded/trunkated to fit their respective location
        /// </summary>
        /// <param name="Retailer">24 Characters</param>
        /// <param name="ComputerName">24 Characters</param>
        /// <param name="ChassisSerialNumber">24 Characters</param>
        /// <param name="MotherboardSN">24 Characters</param>
        /// <param name="MACAddress">24 Characters</param>
        /// <param name="OperatingSystem">24 Characters</param>
        /// <param name="AppVersion">24 Characters</param>
        /// <param name="SOSoftwareVersion">24 Characters</param>
        /// <param name="StoreID">8 Characters</param>
        /// <param name="LaneID">8 Characters</param>
        /// <param name="LanguageCode">8 Characters</param>
        /// <param name="CurrencyCode">8 Characters</param>
        /// <returns></returns>
        public bool setHostIDStrings(string Retailer, string ComputerName,
                                    string ChassisSerialNumber, string MotherboardSN,
                                    string MACAddress, string OperatingSystem,
                                    string AppVersion, string SOSoftwareVersion,
                                    string StoreID, string LaneID,
                                    string LanguageCode, string CurrencyCode)
        {
            // Returns false without sending anything if any field is too long. A null argument
            // throws.
            bool returnValue = false;
            bool error = false;
            
            if (Retailer.Length>24 || ComputerName.Length>24 || ChassisSerialNumber.Length>24 || MotherboardSN.Length>24)
                error = true;
            if (MACAddress.Length > 24 || OperatingSystem.Length > 24 || AppVersion.Length > 24 || SOSoftwareVersion.Length > 24)
                error = true;
            if (StoreID.Length > 8 || LaneID.Length > 8 || LanguageCode.Length > 8 || CurrencyCode.Length > 8)
                error = true;

            if (!error)
            {
                // this command uses manual uploads
                byte[] packet = new byte[230];
                packet[0] = (byte)_dest; //dest
                // 8 fields of 24 bytes plus 4 of 8 bytes make 224 bytes, plus the sub-header gives
                // 225. Each field starts where the previous one ends, from index 5 up to the
                // checksum at 229.
                packet[1] = 225; //length
                packet[2] = (byte)_src; //source
                packet[3] = 100; //hdr - perform custom command
                packet[4] = (byte)ccTalkSubHeaderXchange.SET_HOST_ID_STRINGS; //Configure Host ID

                packet = addStringToHostIDCMD(5, 24, packet, Retailer);
                packet = addStringToHostIDCMD(29, 24, packet, ComputerName);
                packet = addStringToHostIDCMD(53, 24, packet, ChassisSerialNumber);
                packet = addStringToHostIDCMD(77, 24, packet, MotherboardSN);
                packet = addStringToHostIDCMD(101, 24, packet, MACAddress);
                packet = addStringToHostIDCMD(125, 24, packet, OperatingSystem);
                packet = addStringToHostIDCMD(149, 24, packet, AppVersion);
                packet = addStringToHostIDCMD(173, 24, packet, SOSoftwareVersion);
                packet = addStringToHostIDCMD(197, 8, packet, StoreID);
                packet = addStringToHostIDCMD(205, 8, packet, LaneID);
                packet = addStringToHostIDCMD(213, 8, packet, LanguageCode);
                packet = addStringToHostIDCMD(221, 8, packet, CurrencyCode);

                packet[229] = buildSimpleCCTalkChecksum(packet);

                _hid.WriteCCTalk(packet);
                _hid.ReadCCTalk(ccTalkReplyType.ACK);
                returnValue = _hid.ccTalkResponse.ack;
            }
            return returnValue;
        }

        /// <summary>
        /// Inserts a string block into the host ID array
        /// </summary>
        /// <param name="start">Starting index</param>
        /// <param name="length">Block length</param>
        /// <param name="array">Host ID array</param>
        /// <param name="value">The string to insert</param>
        /// <returns>Modified Host ID array</returns>
        private byte[] addStringToHostIDCMD(int start, int length, byte[] array, string value)
        {
            // Encoding.ASCII gives one byte per character and turns characters outside ASCII into
            // '?', so the padded string always yields at least length bytes. A longer string is
            // cut to length.
            byte[] data = System.Text.Encoding.ASCII.GetBytes(value.PadRight(length, ' '));
            for (int loop = start; loop < (length + start); loop++)
                array[loop] = data[loop - start];
            return array;
        }

        /// <summary>
        /// Returns the cashbox input states
        /// </summary>
        /// <returns>Returns the cashbox input states in full, hi/lo format</returns>
        public byte[] cashboxReadInputs()
        {
            // The cashbox commands always go to address 12, whatever destAddress is.
            byte[] packet = new byte[5];
            packet[0] = 12; //dest
            packet[1] = 0; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0xed; //hdr - read input lines
            packet[4] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.none);

            return _hid.ccTalkResponse.rawData;
            /*
	        Byte0
	        (Sort I/p) (Bulk 7/4) (Bulk 6/5)  
	        Jam sw      spare         spare
	        Bit0	      Bit1	        Bit2		
	
	        Byte1
            (Co-co 4) (Co-co 3) (Co-co 2) (Co-co 1)  (Bulk 3/2)  (Bulk 1/2)  (Sort Can/I/p) (Bulk 1/1)
	        spare	    spare	    spare	    spare	spare	    spare         spare	      spare
	        Bit0	     Bit1	    Bit2	    Bit3	Bit4	    Bit5	      Bit6	        Bit7
             */

        }

        /// <summary>
        /// Dump coins in sorter cassette
        /// </summary>
        /// <param name="numberOfCoins">Forces a clear down if all coins aren't ready to clear after 10s
        /// keeps the clear down going until all coins are cleared (up to 100 coins) (255 automatic aswell)</param>
        /// <returns>ACK</returns>
        public bool cashboxDumpCoins(byte numberOfCoins)
        {
            byte[] packet = new byte[9];
            packet[0] = 12; //dest
            packet[1] = 4; //length
            packet[2] = (byte)_src; //source
            packet[3] = 59; //hdr - perform custom command header , extended
            packet[4] = 89; //sub hdr - high security command to sort testor via coin acceptor
            packet[5] = 0; // coin types bitmapped into two bytes are ignised in this command
            packet[6] = numberOfCoins; //data
            packet[7] = 0; // coin type
            packet[8] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.ACK);
            return _hid.ccTalkResponse.ack;
        }

        /// <summary>
        /// Returns the motor temperatures this is not currently implemented in firmware so values will be returned as -99C
        /// may be in the future.
        /// </summary>
        /// <returns>Motor temperatures</returns>
        public byte[] cashboxReadMotorTemp()
        {
            byte[] packet = new byte[6];
            packet[0] = 12; //dest
            packet[1] = 1; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0x3b; //hdr - read temperatures (extended hdr)
            packet[4] = 0x52; //sub hdr - MKII
            packet[5] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.none);
            // Resends once when the reply is empty.
            if (_hid.ccTalkResponse.rawData.Length == 0)
            {
                _hid.WriteCCTalk(packet);
                _hid.ReadCCTalk(ccTalkReplyType.none);
            }
            /*
              Byte0
              (bulk) (bulk) (Far tray) (near tray) (Sort/Can in) (Jaw) (sort rotor) (carousel)
		        Bit0   Bit1   Bit2           bit3          bit4            bit5    bit6          bit7
              Byte1
            (Co-co 3) (Co-co 2) (Co-co 1)
            bit0                  bit1            bit2
            Byte2
            Temp of motor 1 raw
            Degrees =  ((raw-1813)/1.0240 ) -273

              */


            return _hid.ccTalkResponse.rawData;
        }

        /// <summary>
        /// Checks if coin clear down is complete and returns status bytes
        /// </summary>
        /// <returns>Status bytes for machine</returns>
        public int cashboxGetStatus()
        {
            int returnValue = 0;
            byte[] packet = new byte[6];
            packet[0] = 12; //dest
            packet[1] = 1; //length
            packet[2] = (byte)_src; //source
            packet[3] = 59; //hdr - common hdr - complete status query
            packet[4] = 96; //sub hdr - dl slave status (extended version)
            packet[5] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.none);
            // Reads four raw bytes from index 5 as an Int32, low byte first on little-endian
            // hosts. A reply of 8 bytes or fewer gives 0, which looks the same as no status bits
            // set.
            if (_hid.ccTalkResponse.rawData.Length > 8)
                returnValue = BitConverter.ToInt32(_hid.ccTalkResponse.rawData, 5);
            /*
	          Byte0
	
	            0			   0	  0	      0	   Rotor Home Rotor  Bulk Controller  Clear down
	            			   			  Sensor Closed full       Ready           or Test
	            Bit0		   bit1	  Bit2	  Bit3	   Bit4	bit5	 bit6	          bit7
            Byte1

	  
              sorting	Jamming      rotation	Communication	Barrel	   Barrel	Recognition	Self test
	  fault	Error	   Error	detect		         Error	   not home report
	  Bit0		bit1	 Bit2	    Bit3	        bit4	   bit5	         bit6   	        bit7
	  
	
            Byte2
              (Bulk 2 H) (bulk 1 H) (bulk 2 L) (bulk I/P) (Sorter) (Can) (Dump Switch) (Mercury P-Box)
	            Bit0	     Bit1	      Bit2	     Bit3	     Bit4	   Bit5	   Bit6	         Bit7

            Byte3
              (Co-co 3)   (Co-co 3)  (Co-co 3) (Unused)  (Unused) (Spare)  Co-co 3    spare
              Full	       HIGH	      Low	    Occupied	 Occupied	Spare	   Sec        spare
	          Bit0	    bit1	    bit2	  bit3	    bit4	bit5	Bit6       Bit7
            Byte4

	            Checksum

              */
            return returnValue;
        }

        /// <summary>
        /// Gets the carousel number of coins dumped
        /// </summary>
        /// <returns>Cassette coins</returns>
        public System.Collections.Generic.List<int> cashboxQueryDumpedCoins()
        {
            System.Collections.Generic.List<int> returnValue = new System.Collections.Generic.List<int>();
            byte[] packet = new byte[6];
            packet[0] = 12; //dest
            packet[1] = 1; //length
            packet[2] = (byte)_src; //source
            packet[3] = 59; //hdr - common hdr - complete status query
            packet[4] = 88; //sub hdr - dl slave dump values (extended version)
            packet[5] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.none);
            // Sixteen 16-bit counts, starting at raw byte 5. A reply of 31 bytes or fewer gives an
            // empty list.
            if (_hid.ccTalkResponse.rawData.Length > 31)
            {
                for (int loop = 5; loop < 36; loop += 2)
                    returnValue.Add(System.BitConverter.ToInt16(_hid.ccTalkResponse.rawData, loop));
            }
        


            return returnValue;
        }

        /// <summary>
        /// Detects if the requested hopper contains any coins in the paid counter (not yet verified)
        /// </summary>
        /// <param name="hopperAddress">Address of the target hopper</param>
        /// <returns>True if coins count is > 0 else false</returns>
        public bool getHopperCoinsToBePaid(peripheralAddress hopperAddress)
        {
            bool returnValue = false;
            byte[] packet = new byte[5];
            // Sent to the hopper address, not destAddress.
            packet[0] = (byte)hopperAddress; //dest
            packet[1] = 0; //length
            packet[2] = (byte)_src; //source
            packet[3] = 166; //hdr - get status
            packet[4] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.none);
            // Only raw byte 6 is tested. A reply of 8 bytes or fewer gives false.
            if (_hid.ccTalkResponse.rawData.Length > 8)
                returnValue = _hid.ccTalkResponse.rawData[6] > 0;
            /*
             Byte0     
	                Bulk
	                Container Out	bulk OUT 7 bulk OUT 6   bulk OUT 5  Bulk IN 7  Bulk IN 6  main Jam   Unused  Deadbolt Opened
	                Sensor          Weighing tray occupied  Weighing tray high midlevel and home
	                Bit0             bit1	     Bit2	       Bit3	       Bit4	   bit5	       bit6	    bit 7
            Byte1	
	                co-co 3 co-co 2	co-co 1  spare	spare	co-co 3	  co-co 2	co-co 1
	                co-co 3	 co-co 3 vault	 spare	spare	cassette  full	    full	cassette
	                Run Away	 Low	full		             Full	           Sec	        Removed
	                Bit0	     bit1	bit2	          bit3	  bit4      bit5 	  bit6	       bit7 

                    Byte2	
	                Motor speed raw (1 count = 20 rpm)

	                Byte3	Counter for bulk 1 (H) (1 count = 1 Coins)
	                Byte3	Counter for bulk 2 (H) (1 count = 1 Coins)
	                Byte5	Unused
	                Byte6	Unused
	                Byte7	Counter for cassette rack (H) (1 count = 1 Coins)
	                Byte8	Counter for cassette rack (L) (1 count = 1 Coins)
	                Byte 9	Checksum.
             */
            return returnValue;
        }

        /// <summary>
        /// Enters bulk coin mode on controller
        /// </summary>
        /// <param name="useBulkFlap">True=uses the bulk coin flap to get to the bulk precentral table
        /// false=uses the all rejected flap</param>
        /// <returns>ACK</returns>
        public bool bulkModeEnter(bool useBulkFlap)
        {
            byte[] packet = new byte[7];
            packet[0] = (byte)_dest; //dest
            packet[1] = 2; //length
            packet[2] = (byte)_src; //source
            packet[3] = 100; //hdr - perform custom command - extended pre defined
            packet[4] = (byte)ccTalkSubHeaderXchange.ENTER_BULK_FILL_MODE; //custom command - bulk mode enter
            packet[5] = (byte)(useBulkFlap ? 0 : 1); //sub hdr - 0=bulk flap 1=coin acceptor reject position
            packet[6] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.ACK);
            return _hid.ccTalkResponse.ack;
        }

        /// <summary>
        /// Exits bulk coin mode
        /// NOTE: It may be neccessary to wait for the rotor + barrel to stop moving before issuing this commmand.
        /// </summary>
        /// <returns>ACK</returns>
        public bool bulkModeExit()
        {
            byte[] packet = new byte[6];
            packet[0] = (byte)_dest; //dest
            packet[1] = 1; //length
            packet[2] = (byte)_src; //source
            packet[3] = 100; //hdr - perform custom command - extended pre defined
            packet[4] = (byte)ccTalkSubHeaderXchange.EXIT_BULK_FILL_MODE; //custom command - bulk mode exit
            packet[5] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.ACK);
            return _hid.ccTalkResponse.ack;
        }

        /// <summary>
        /// Routes cassette direct to overflow
        /// </summary>
        /// <returns>ACK</returns>
        public bool purgeCashbox()
        {
            byte[] packet = new byte[9];
            packet[0] = (byte)_dest; //dest
            packet[1] = 4; //length
            packet[2] = (byte)_src; //source
            packet[3] = 100; //hdr - perform custom command - extended pre defined
            packet[4] = (byte)ccTalkSubHeaderXchange.PURGE_CASHBOX_TO_EXIT_CUP; //custom command - purge sorter cassette
            packet[5] = 0; //data
            packet[6] = 0; //data
            packet[7] = 0; //data
            packet[8] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.ACK);
            return _hid.ccTalkResponse.ack;
        }

        /// <summary>
        /// Returns coins in the hopper
        /// </summary>
        /// <param name="hopperNumber">Target hopper number 0-3</param>
        /// <returns>ACK</returns>
        public bool purgeHopper(int hopperNumber)
        {
            byte[] packet = new byte[7];
            packet[0] = (byte)_dest; //dest
            packet[1] = 2; //length
            packet[2] = (byte)_src; //source
            packet[3] = 121; //hdr - purge hopper
            packet[4] = (byte)hopperNumber; //data - target hopper
            packet[5] = 0; //data options ** ignored **
            packet[6] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.ACK);
            return _hid.ccTalkResponse.ack;
        }

        /// <summary>
        /// Reads requested acceptor audit counter and returns value
        /// </summary>
        /// <param name="auditIndex">The target audit (there are 4 in an acceptor)
        /// 0=transactions, 1=samples, 2=accounts, 3=home rejects</param>
        /// <param name="counterIndex">Counter in target audit (transactions are variable length, sample contains 61 etc etc)</param>
        /// <returns>Counter value</returns>
        public int getAuditCounter(int auditIndex, int counterIndex)
        {
            byte[] packet = new byte[7];
            packet[0] = (byte)_dest; //dest
            packet[1] = 2; //length
            packet[2] = (byte)_src; //source
            packet[3] = 86; //hdr - read audit counter
            packet[4] = (byte)auditIndex; //data - target audit
            packet[5] = (byte)counterIndex; //data - target coutner
            packet[6] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.decimal_cummulative);
            return _hid.ccTalkResponse.decimalCumulative;
        }

        /// <summary>
        /// Zeros the audit counter
        /// </summary>
        /// <param name="auditIndex">The target audit (there are 4 in an acceptor)
        /// 0=transactions, 1=samples, 2=accounts, 3=home rejects</param>
        /// <param name="counterIndex">Counter in target audit (transactions are variable length, sample contains 61 etc etc)</param>
        /// <returns>ACK</returns>
        public bool clearAuditCounter(int auditIndex, int counterIndex)
        {
            byte[] packet = new byte[7];
            packet[0] = (byte)_dest; //dest
            packet[1] = 2; //length
            packet[2] = (byte)_src; //source
            packet[3] = 87; //hdr - clear audit counter
            packet[4] = (byte)auditIndex; //data - target audit
            packet[5] = (byte)counterIndex; //data - target coutner
            packet[6] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.ACK);
            return _hid.ccTalkResponse.ack;
        }

        /// <summary>
        /// Builds the simple ccTalk checksum of a packet
        /// </summary>
        /// <param name="packet">The packet</param>
        /// <param name="offset">Start of the packet in the array</param>
        /// <param name="lengthMultiplyer">Multiplier applied to the length byte</param>
        /// <returns>Checksum byte</returns>
        internal static byte buildSimpleCCTalkChecksum(byte[] packet, int offset = 0, int lengthMultiplyer = 1)
        {
            // Frame size is length × lengthMultiplyer + 5. Every byte before the checksum is
            // summed, starting at offset. For dest 2, length 1, src 1, hdr 184 and data 3 the sum
            // is 191, so the checksum is 65. The outer % 256 turns a sum that is already 0 mod 256
            // into 0, not 256.
            int sum = 0;
            int length = packet[1 + offset] * lengthMultiplyer;

            int endOfData = length + 5;
            for (int loop = 0; loop < (endOfData - 1); loop++)
                sum += packet[loop + offset];

            return (byte)(((256 - (sum % 256)) % 256));
        }

        /// <summary>
        /// Requests the next line of the device's diagnostic output: "." or nothing once all of it has been read
        /// </summary>
        public string requestDiagnosticOutput()
        {
            byte[] packet = new byte[5];
            packet[0] = (byte)_dest; //dest
            packet[1] = 0; //length
            packet[2] = (byte)_src; //source
            packet[3] = 0x58; //hdr - switch to application
            packet[4] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.text);
            return _hid.ccTalkResponse.text;
        }

        public bool configureBootloader(DateTime creationDate, uint SerialNumber)
        {
            byte[] packet = new byte[13];
            packet[0] = (byte)_dest; //dest
            packet[1] = 8; //length
            packet[2] = (byte)_src; //source
            packet[3] = 56; //hdr
            

            int dateIn16Bit;

            int year = 0;
            int month = 0;
            int day = 0;

            // The base year is read on every call. If that read fails it gives 0, the full year is
            // then shifted, and Convert.ToUInt16 throws.
            year = creationDate.Year - getBaseYear();
            month = creationDate.Month;
            day = creationDate.Day;

            // Year offset goes in bits 9-15, month in bits 5-8 and day in bits 0-4. Offset 5,
            // month 3, day 14 gives 2560 + 96 + 14 = 2670 (0x0A6E), sent as 6E 0A. A creation year
            // before the base year makes the value negative, and Convert.ToUInt16 throws.
            dateIn16Bit = (year << 9);
            dateIn16Bit += (month << 5);
            dateIn16Bit += day;

            packet[4] = 0;
            packet[5] = 0;

            packet[6] = BitConverter.GetBytes(Convert.ToUInt16(dateIn16Bit))[0];
            packet[7] = BitConverter.GetBytes(Convert.ToUInt16(dateIn16Bit))[1];


            // The serial number goes out in BitConverter order, low byte first on little-endian
            // hosts.
            packet[8] = BitConverter.GetBytes(SerialNumber)[0];
            packet[9] = BitConverter.GetBytes(SerialNumber)[1];
            packet[10] = BitConverter.GetBytes(SerialNumber)[2];
            packet[11] = BitConverter.GetBytes(SerialNumber)[3];

           
            packet[12] = buildSimpleCCTalkChecksum(packet);

            _hid.WriteCCTalk(packet);
            _hid.ReadCCTalk(ccTalkReplyType.ACK);
            return _hid.ccTalkResponse.ack;
        }

        public delegate void ProgramProgressHandler(object sender, ProgramProgressEventArgs e);
        public event ProgramProgressHandler ProgramProgressEvent;

        /// <summary>
        /// Raised synchronously inside the upload loops, so slow handlers delay the next block.
        /// With no subscribers nothing happens.
        /// </summary>
        protected void OnProgramProgressEvent(ProgramProgressEventArgs e)
        {
            if (ProgramProgressEvent != null)
                ProgramProgressEvent(this, e);
        }
        #endregion
    }
	
}
