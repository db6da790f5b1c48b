/*
 * Turns numeric message header codes into readable names and writes timestamped test results for
 * the scriptedview window. handleDescriptionMarkers rewrites a script step's description by
 * handling the @, #, * and ~ markers in that order. For a ~ marker it uses a three-digit type code
 * to pick one of several lookup tables and appends the name found for the step's index.
 * publicHeaderDecode holds the main table and forwards to four expansion tables when given a
 * sub-command; separate tables cover the private, controller manifest and remote download codes.
 * The logging helpers share the file path _logFP, the _logResults switch and the _cct connection:
 * performBuildLogHeader writes a run banner and stores serial numbers, addResultToLogFile appends
 * single lines, and getDiagnosticOutput polls the device and drains its diagnostic text.
 */
using ccTalk;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;

namespace CR5000ControlWPF
{
    /// <summary>
    /// Interaction logic for scriptedview.xaml
    /// </summary>
    public partial class scriptedview : Window
    {
        /// <summary>
        ///  Handle any markers in the description of a command
        /// </summary>
        /// <param name="defaultDescription">As retrieved from the script</param>
        /// <param name="index">The current script index</param>
        /// <param name="minIndex">The minimum script index</param>
        /// <param name="maxIndex">The maximum script index</param>
        /// <param name="auditIndex">The current audit counter index</param>
        private string handleDescriptionMarkers(string defaultDescription, int index, int minIndex, int maxIndex, int auditIndex)
        {
            // The markers are applied to a working copy in a fixed order: @, then #, then *, then
            // ~. Each step searches the string as the previous step left it, so digits inserted
            // for @ or # can never be taken for a later marker. A marker character meant literally
            // cannot be escaped. An empty description passes through every step unchanged, and a
            // null one throws on the first IndexOf.
            string description = defaultDescription;
            // markerPosition is reassigned by each search below, so this initial 0 is never read.
            // Each step compares it with -1, which IndexOf returns when the character is absent.
            int markerPosition = 0;

            // Now handle direct index value
            markerPosition = description.IndexOf("@");
            // Only the first @ is replaced, because the split uses a single IndexOf result and
            // Substring(markerPosition + 1) drops just that one character. For example, 'Coin @ of
            // @' with index 5 becomes 'Coin 5 of @'. The raw script index is inserted, with no
            // offset or padding.
            if (markerPosition > -1)
            {
                description = string.Format("{0}{1}{2}", description.Substring(0, markerPosition), index, description.Substring(markerPosition + 1));
            }

            // Now handle derived border index value
            markerPosition = description.IndexOf("#");
            // # is replaced by a one-based position within the range that starts at minIndex: with
            // minIndex 10 and index 12 it inserts 3. As with @, only the first # is replaced.
            // Nothing checks that index lies inside the range, so an index of 9 with minIndex 10
            // inserts 0, and anything lower inserts a negative number.
            if (markerPosition > -1)
            {
                description = string.Format("{0}{1}{2}", description.Substring(0, markerPosition), (index - minIndex) + 1, description.Substring(markerPosition + 1));
            }

            // Now handle bool index clearance, where this is a * at the end as a description
            markerPosition = description.IndexOf("*");
            // The * survives only at the ends of the range. When index equals minIndex or maxIndex
            // the description keeps its *. For any other index, Replace removes every * in the
            // string, not just the first one. With minIndex 1 and maxIndex 4, steps 1 and 4 keep
            // the star and steps 2 and 3 lose it.
            if ((markerPosition > -1) && (index != minIndex) && (index != maxIndex))
            {
                description = description.Replace("*", "");
            }

            // If there is a ~ marker then reformat the description to include the script+body header decode
            markerPosition = description.IndexOf("~");
            // The ~ must be followed by three decimal digits naming the type, for example '~096
            // Program' selects 96. Everything from the fourth character after the ~ onward,
            // trimmed, becomes the label. Text before the ~ is discarded, because every format
            // below starts again from the audit and script indexes and uses only what follows the
            // code.
            if (markerPosition > -1)
            {
                // Convert.ToByte parses the three characters as a decimal number, and nothing here
                // catches its exceptions. Fewer than three characters after the ~ make Substring
                // throw ArgumentOutOfRangeException, non-numeric text throws FormatException, and
                // a value above 255 throws OverflowException.
                byte scriptHeaderType = Convert.ToByte(description.Substring(markerPosition + 1, 3));
                // In the default unchecked context the cast keeps only the low eight bits of
                // index, so index 300 is looked up as code 44. The full index is still printed in
                // the text, because the formats use index, not scriptValue.
                byte scriptValue = (byte)index;

                // If this is a header bounded by a min & max, then we need to normalize it for the audit counter display
                if (description.IndexOf("$") > -1)
                {
                    // Subtracting the smaller of the two bounds turns an absolute index into an
                    // offset from the start of the range, whichever order minIndex and maxIndex
                    // were given in. Index 12 with bounds 10 and 20, or 20 and 10, looks up code
                    // 2. The $ is only tested for, not removed from the text. The cast back to
                    // byte wraps when index is below the lower bound.
                    scriptValue = (byte)(scriptValue - ((maxIndex < minIndex) ? maxIndex : minIndex));
                }

                // Now for sub-system resets we need to deliberately alter the value used for the identifier description look up
                if (scriptHeaderType == 0)
                {
                    // Type 0 decodes the value against the main header table. The result holds
                    // auditIndex and index as three-digit zero-padded numbers, then the label,
                    // then the decoded name. For example, auditIndex 7, index 254 and '~000 Poll'
                    // give '007.254 ~Poll : Simple poll'.
                    description = string.Format("{0:D3}.{1:D3} ~{2} : {3}", auditIndex, index, description.Substring(markerPosition + 4).Trim(), publicHeaderDecode(scriptValue));
                }
                else
                {
                    // The nonzero type numbers are the same numbers publicHeaderDecode names as
                    // Expansion Header 1 (100), Remote program (96), Request controller manifest
                    // (84) and Factory set-up and test (255). Each of them sends the value to a
                    // different lookup table. Any other type takes the default branch and gets no
                    // decoded name.
                    switch (scriptHeaderType)
                    {
                        case 100:
                            // Passing 100 with the value as the sub-command goes through
                            // publicHeaderDecode to publicHeaderExp1Decode. A byte always lies in
                            // the 0 to 255 range that publicHeaderDecode checks, so the bare
                            // 'Expansion Header 1' fallback cannot appear here. For example, value
                            // 240 yields 'Dispense bills'.
                            description = string.Format("{0:D3}.{1:D3} ~{2} : {3}", auditIndex, index, description.Substring(markerPosition + 4).Trim(), publicHeaderDecode(scriptHeaderType, scriptValue));
                            break;

                        case 96:
                            // remoteDownloadHeaderDecode names only values 243 to 255. A step
                            // index of 250 prints 'Verify coin signature', while index 10 prints
                            // 'Unknown data type 10'.
                            description = string.Format("{0:D3}.{1:D3} ~{2} : {3}", auditIndex, index, description.Substring(markerPosition + 4).Trim(), remoteDownloadHeaderDecode(scriptValue));
                            break;

                        case 84:
                            // controllerManifestHeaderDecode names only values 0 to 13. Combined
                            // with the $ normalisation, steps at offsets 0 to 13 from the lower
                            // bound get names. For example, bounds 20 and 40 with index 25 give
                            // offset 5, which is 'Serial number'.
                            description = string.Format("{0:D3}.{1:D3} ~{2} : {3}", auditIndex, index, description.Substring(markerPosition + 4).Trim(), controllerManifestHeaderDecode(scriptValue));
                            break;

                        case 255:
                            // privateHeaderDecode names 0 and the codes from 144 upward. Index 255
                            // gives 'Enter secure mode'. Index 100 gives 'Unknown internal header
                            // code 100'.
                            description = string.Format("{0:D3}.{1:D3} ~{2} : {3}", auditIndex, index, description.Substring(markerPosition + 4).Trim(), privateHeaderDecode(scriptValue));
                            break;

                        default:
                            // Any other three-digit type still reformats the line with the indexes
                            // and the label but appends no decoded name. For example, auditIndex
                            // 7, index 3 and '~050 Misc' give '007.003 ~Misc'.
                            description = string.Format("{0:D3}.{1:D3} ~{2}", auditIndex, index, description.Substring(markerPosition + 4).Trim());
                            break;

                    }
                }
            }

            // And return
            return description;
        }

        /// <summary>
        ///  Retrieve audit counter (or create a new one if required)
        /// </summary>
        private auditCounter getAuditCounter(int auditIndex, List<auditCounter> auditCounters)
        {
            // A fresh auditCounter is built before the search and returned only if no element
            // matches. It is not added to auditCounters, so repeated calls with an unknown index
            // each get a separate new counter unless the caller adds one to the list. A null list
            // makes the foreach throw NullReferenceException.
            auditCounter audit = new auditCounter();
            foreach (auditCounter aCounter in auditCounters)
            {
                // The first element whose index equals auditIndex wins, and break stops the loop
                // there. Later elements with the same index are never returned.
                if (aCounter.index == auditIndex)
                {
                    audit = aCounter;
                    break;
                }
            }

            // And return
            return audit;
        }

        /// <summary>
        ///  For any byte value translate it to a message header description
        /// </summary>
        /// <param name="expansionSubCommand">Optional parameter in case we need to look up it's meaning also</param>
        public string publicHeaderDecode(byte value, int expansionSubCommand = -1)
        {

            // Each header byte maps to a fixed English name. Many codes share the text
            // 'Application specific' or 'Reserved' through stacked case labels, so the text alone
            // does not identify the code. handleDescriptionMarkers keeps the number visible by
            // printing the index beside the name.
            string description = string.Empty;

            // The cases run from 255 down to 0. expansionSubCommand is read only for the four
            // expansion entries, 100 to 103. For every other header it is ignored, so
            // publicHeaderDecode(254, 5) and publicHeaderDecode(254) both return 'Simple poll'.
            switch (value)
            {
                // Common across all peripherals
                case 255:
                    description = "Factory set-up and test";
                    break;
                // handleDescriptionMarkers with type 0 looks codes up here using the script index,
                // or its offset when $ is present, as the code. For example, a step at index 246
                // with no $ is labelled 'Request manufacturer id'.
                case 254:
                    description = "Simple poll";
                    break;
                case 253:
                    description = "Address poll";
                    break;
                case 252:
                    description = "Address clash";
                    break;
                case 251:
                    description = "Address change";
                    break;
                case 250:
                    description = "Address random";
                    break;
                case 249:
                    description = "Request polling priority";
                    break;
                case 248:
                    description = "Request status";
                    break;
                case 247:
                    description = "Request variable set";
                    break;
                case 246:
                    description = "Request manufacturer id";
                    break;
                case 245:
                    description = "Request equipment category id";
                    break;
                case 244:
                    description = "Request product code";
                    break;
                case 243:
                    description = "Request database version";
                    break;
                case 242:
                    description = "Request serial number";
                    break;
                case 241:
                    description = "Request software revision";
                    break;
                case 240:
                    description = "Test solenoids";
                    break;
                case 239:
                    description = "Operate motors";
                    break;
                case 238:
                    description = "Test output lines";
                    break;
                case 237:
                    description = "Read input lines";
                    break;
                case 236:
                    description = "Read opto states";
                    break;
                case 235:
                    description = "Read DH public key";
                    break;
                case 234:
                    description = "Send DH public key";
                    break;
                case 233:
                    description = "Latch output lines";
                    break;
                case 232:
                    description = "Perform self-check";
                    break;
                case 231:
                    description = "Modify inhibit status";
                    break;
                case 230:
                    description = "Request inhibit status";
                    break;
                case 229:
                    description = "Read buffered credit or error codes";
                    break;
                case 228:
                    description = "Modify master inhibit status";
                    break;
                case 227:
                    description = "Request master inhibit status";
                    break;
                case 226:
                    description = "Request insertion counter";
                    break;
                case 225:
                    description = "Request accept counter";
                    break;
                case 224:
                    description = "Request encrypted product id";
                    break;
                case 223:
                    description = "Modify encrypted inhibit and override registers";
                    break;
                case 222:
                    description = "Modify sorter override status";
                    break;
                case 221:
                    description = "Request sorter override status";
                    break;
                case 220:
                    description = "ACMI encrypted data";
                    break;
                case 219:
                    description = "Enter new PIN number";
                    break;
                case 218:
                    description = "Enter PIN number";
                    break;
                case 217:
                    description = "Request payout high / low status";
                    break;
                case 216:
                    description = "Request data storage availability";
                    break;
                case 215:
                    description = "Read data block";
                    break;
                case 214:
                    description = "Write data block";
                    break;
                case 213:
                    description = "Request option flags";
                    break;
                case 212:
                    description = "Request coin position";
                    break;
                case 211:
                    description = "Power management control";
                    break;
                case 210:
                    description = "Modify sorter paths";
                    break;
                case 209:
                    description = "Request sorter paths";
                    break;
                case 208:
                    description = "Modify payout absolute count";
                    break;
                case 207:
                    description = "Request payout absolute count";
                    break;
                // Some codes carry numbered reserved labels: 'Reserved 6' at 206, 'Reserved 7' at
                // 205 and 'Reserved 9' at 190. The plain 'Reserved' is used for 7 to 18. A search
                // for reserved entries by text has to match both forms.
                case 206:
                    description = "Reserved 6";
                    break;
                case 205:
                    description = "Reserved 7";
                    break;
                case 204:
                    description = "Meter control";
                    break;
                case 203:
                    description = "Display control";
                    break;
                case 202:
                    description = "Teach mode control";
                    break;
                case 201:
                    description = "Request teach status";
                    break;
                case 200:
                    description = "ACMI unencrypted product id";
                    break;
                case 199:
                    description = "Configuration to EEPROM";
                    break;
                case 198:
                    description = "Counters to EEPROM";
                    break;
                case 197:
                    description = "Calculate ROM checksum";
                    break;
                case 196:
                    description = "Request creation date";
                    break;
                case 195:
                    description = "Request last modification date";
                    break;
                case 194:
                    description = "Request reject counter";
                    break;
                case 193:
                    description = "Request fraud counter";
                    break;
                case 192:
                    description = "Request build code";
                    break;
                case 191:
                    description = "Keypad control";
                    break;
                case 190:
                    description = "Reserved 9";
                    break;
                case 189:
                    description = "Modify default sorter path";
                    break;
                case 188:
                    description = "Request default sorter path";
                    break;
                case 187:
                    description = "Modify payout capacity";
                    break;
                case 186:
                    description = "Request payout capacity";
                    break;
                case 185:
                    description = "Modify coin id";
                    break;
                case 184:
                    description = "Request coin id";
                    break;
                case 183:
                    description = "Upload window data";
                    break;
                case 182:
                    description = "Download calibration info";
                    break;
                case 181:
                    description = "Modify security setting";
                    break;
                case 180:
                    description = "Request security setting";
                    break;
                case 179:
                    description = "Modify bank select";
                    break;
                case 178:
                    description = "Request bank select";
                    break;
                case 177:
                    description = "Handheld function";
                    break;
                case 176:
                    description = "Request alarm counter";
                    break;
                case 175:
                    description = "Modify payout float";
                    break;
                case 174:
                    description = "Request payout float";
                    break;
                case 173:
                    description = "Request thermistor reading";
                    break;
                case 172:
                    description = "Emergency stop";
                    break;
                case 171:
                    description = "Request hopper coin";
                    break;
                case 170:
                    description = "Request base year";
                    break;
                case 169:
                    description = "Request address mode";
                    break;
                case 168:
                    description = "Request hopper dispense count";
                    break;
                case 167:
                    description = "Dispense hopper coins";
                    break;
                case 166:
                    description = "Request hopper status";
                    break;
                case 165:
                    description = "Modify variable set";
                    break;
                case 164:
                    description = "Enable hopper";
                    break;
                case 163:
                    description = "Test hopper";
                    break;
                case 162:
                    description = "Modify inhibit and override registers";
                    break;
                case 161:
                    description = "Pump RNG";
                    break;
                case 160:
                    description = "Request cipher key";
                    break;
                case 159:
                    description = "Read buffered bill events";
                    break;
                case 158:
                    description = "Modify bill id";
                    break;
                case 157:
                    description = "Request bill id";
                    break;
                case 156:
                    description = "Request country scaling factor";
                    break;
                case 155:
                    description = "Request bill position";
                    break;
                case 154:
                    description = "Route bill";
                    break;
                case 153:
                    description = "Modify bill operating mode";
                    break;
                case 152:
                    description = "Request bill operating mode";
                    break;
                case 151:
                    description = "Test lamps";
                    break;
                case 150:
                    description = "Request individual accept counter";
                    break;
                case 149:
                    description = "Request individual error counter";
                    break;
                case 148:
                    description = "Read opto voltages";
                    break;
                case 147:
                    description = "Perform stacker cycle";
                    break;
                case 146:
                    description = "Operate bi-directional motors";
                    break;
                case 145:
                    description = "Request currency revision";
                    break;
                case 144:
                    description = "Upload bill tables";
                    break;
                case 143:
                    description = "Begin bill table upgrade";
                    break;
                case 142:
                    description = "Finish bill table upgrade";
                    break;
                case 141:
                    description = "Request firmware upgrade capability";
                    break;
                case 140:
                    description = "Upload firmware";
                    break;
                case 139:
                    description = "Begin firmware upgrade";
                    break;
                case 138:
                    description = "Finish firmware upgrade";
                    break;
                case 137:
                    description = "Switch encryption code";
                    break;
                case 136:
                    description = "Store encryption code";
                    break;
                case 135:
                    description = "Set accept limit";
                    break;
                case 134:
                    description = "Dispense hopper value";
                    break;
                case 133:
                    description = "Request hopper polling value";
                    break;
                case 132:
                    description = "Emergency stop value";
                    break;
                case 131:
                    description = "Request hopper coin value";
                    break;
                case 130:
                    description = "Request indexed hopper dispense count";
                    break;
                case 129:
                    description = "Read barcode data";
                    break;
                case 128:
                    description = "Request money in";
                    break;
                case 127:
                    description = "Request money out";
                    break;
                case 126:
                    description = "Clear money counters";
                    break;
                case 125:
                    description = "Pay money out";
                    break;
                case 124:
                    description = "Verify money out";
                    break;
                case 123:
                    description = "Request activity register";
                    break;
                case 122:
                    description = "Request error status";
                    break;
                case 121:
                    description = "Purge hopper";
                    break;
                case 120:
                    description = "Modify hopper balance";
                    break;
                case 119:
                    description = "Request hopper balance";
                    break;
                case 118:
                    description = "Modify cashbox value";
                    break;
                case 117:
                    description = "Request cashbox value";
                    break;
                case 116:
                    description = "Modify real time clock";
                    break;
                case 115:
                    description = "Request real time clock";
                    break;
                case 114:
                    description = "Request USB id";
                    break;
                case 113:
                    description = "Switch baud rate";
                    break;
                case 112:
                    description = "Read encrypted events";
                    break;
                case 111:
                    description = "Request encryption support";
                    break;
                case 110:
                    description = "Switch encryption key";
                    break;
                case 109:
                    description = "Request encrypted hopper status";
                    break;
                case 108:
                    description = "Request encrypted monetary id";
                    break;
                case 107:
                    description = "Operate escrow";
                    break;
                case 106:
                    description = "Request escrow status";
                    break;
                case 105:
                    description = "Data stream";
                    break;
                case 104:
                    description = "Request service status";
                    break;
                case 103:
                    // A sub-command between 0 and 255 is decoded by the matching expansion table.
                    // The default of -1, or any value outside that range such as 256, falls back
                    // to the bare expansion label. For example, publicHeaderDecode(103, 255)
                    // returns 'Reserved' and publicHeaderDecode(103) returns 'Expansion header 4'.
                    // Headers 102, 101 and 100 follow the same pattern with tables 3, 2 and 1.
                    description = (expansionSubCommand >= 0 && expansionSubCommand <= 255 ? publicHeaderExp4Decode((byte)expansionSubCommand) : "Expansion header 4"); break;
                case 102:
                    description = (expansionSubCommand >= 0 && expansionSubCommand <= 255 ? publicHeaderExp3Decode((byte)expansionSubCommand) : "Expansion header 3"); break;
                case 101:
                    description = (expansionSubCommand >= 0 && expansionSubCommand <= 255 ? publicHeaderExp2Decode((byte)expansionSubCommand) : "Expansion header 2"); break;
                case 100:
                    // This fallback spells 'Header' with a capital H, unlike the three entries
                    // above it. Any exact text comparison against these labels must match the case
                    // of each one.
                    description = (expansionSubCommand >= 0 && expansionSubCommand <= 255 ? publicHeaderExp1Decode((byte)expansionSubCommand) : "Expansion Header 1"); break;
                case 99:
                    description = "Write secure data element";
                    break;
                case 98:
                    description = "Read secure data element";
                    break;
                case 97:
                    description = "ccTeach";
                    break;
                case 96:
                    description = "Remote program";
                    break;
                case 95:
                    description = "Force bill acceptance";
                    break;
                case 94:
                    description = "ccTools support";
                    break;
                case 93:
                    description = "Test rotor";
                    break;
                case 92:
                    description = "ccPod Mk2 set-up";
                    break;
                case 91:
                    description = "Request currency specification id";
                    break;
                case 90:
                    description = "Read note image";
                    break;
                case 89:
                    description = "Clear audit data";
                    break;
                case 88:
                    description = "Console output";
                    break;
                case 87:
                    description = "Clear audit counter";
                    break;
                case 86:
                    description = "Request audit counter";
                    break;
                case 85:
                    description = "Dispense hopper pattern";
                    break;
                case 84:
                    description = "Request controller manifest";
                    break;
                case 83:
                    description = "Disable intelligence";
                    break;
                case 82:
                    description = "Request coins in by type";
                    break;
                case 81:
                    description = "Select exit cup sensor mode";
                    break;
                case 80:
                    description = "Select change calculation algorithm";
                    break;
                case 79:
                    description = "Select singulator flush mode";
                    break;
                case 78:
                    description = "Read peripheral data block";
                    break;
                case 77:
                    description = "Write peripheral data block";
                    break;
                case 76:
                    description = "Request bootloader software revision";
                    break;
                case 75:
                    description = "Request security register";
                    break;
                case 74:
                    description = "Calculate configuration checksum";
                    break;
                case 73:
                    description = "Force calibration";
                    break;
                case 72:
                    description = "Request extended serial number";
                    break;
                case 71:
                    description = "Clear hopper exit optos";
                    break;
                case 70:
                    description = "Select audit data context";
                    break;
                case 69:
                    description = "Set coin acceptor interface mode";
                    break;
                case 68:
                    description = "Park motor";
                    break;
                case 67:
                    description = "Switch hopper context";
                    break;
                case 66:
                    description = "Sub-system reset";
                    break;
                case 65:
                    description = "Read indexed event log block";
                    break;
                case 64:
                    description = "Peripheral pass-through command";
                    break;
                case 63:
                    description = "Echo test";
                    break;
                case 62:
                    description = "Request PCB id";
                    break;
                case 61:
                    description = "Request bootloader flash structure";
                    break;
                case 60:
                    description = "Modify audit counter";
                    break;
                case 59:
                    description = "Active cashbox control";
                    break;
                case 58:
                    description = "Command header aggregator";
                    break;
                case 57:
                    description = "Read motor current";
                    break;
                case 56:
                    description = "Configure bootloader";
                    break;
                // Codes 20 to 55 mix single named entries with runs that all return 'Application
                // specific'. Those runs are 20, 22-24, 26-31, 33-34, 36, 38-40, 45-48, 51-52 and
                // 54-55. Each run is written as stacked case labels so that one assignment serves
                // the whole group.
                case 54:
                case 55:
                    description = "Application specific";
                    break;
                case 53:
                    description = "Discriminator dispense credit";
                    break;
                case 51:
                case 52:
                    description = "Application specific";
                    break;
                case 50:
                    description = "Discriminator request monetary values";
                    break;
                case 49:
                    description = "Discriminator set monetary values";
                    break;
                case 45:
                case 46:
                case 47:
                case 48:
                    description = "Application specific";
                    break;
                case 44:
                    description = "Enable manual tare";
                    break;
                case 43:
                    description = "Start tare";
                    break;
                case 42:
                    description = "Request weighscale status";
                    break;
                case 41:
                    description = "Discriminator request parameters";
                    break;
                case 38:
                case 39:
                case 40:
                    description = "Application specific";
                    break;
                case 37:
                    description = "Discriminator set parameters";
                    break;
                case 36:
                    description = "Application specific";
                    break;
                case 35:
                    description = "Discriminator last command status";
                    break;
                case 33:
                case 34:
                    description = "Application specific";
                    break;
                case 32:
                    description = "Discriminator dispense multiple coins";
                    break;
                case 26:
                case 27:
                case 28:
                case 29:
                case 30:
                case 31:
                    description = "Application specific";
                    break;
                case 25:
                    description = "Empty discriminator";
                    break;
                case 22:
                case 23:
                case 24:
                    description = "Application specific";
                    break;
                case 21:
                    description = "Discriminator emergency stop";
                    break;
                case 20:
                    description = "Application specific";
                    break;
                case 19:
                    description = "Request encrypted discriminator status";
                    break;
                // Codes 7 to 18 all map to the single text 'Reserved'. This is the same text that
                // the expansion 2, 3 and 4 tables return for their value 255.
                case 7:
                case 8:
                case 9:
                case 10:
                case 11:
                case 12:
                case 13:
                case 14:
                case 15:
                case 16:
                case 17:
                case 18:
                    description = "Reserved";
                    break;
                case 6:
                    description = "BUSY message";
                    break;
                case 5:
                    description = "NAK message";
                    break;
                case 4:
                    description = "Request comms revision";
                    break;
                case 3:
                    description = "Clear comms status variables";
                    break;
                case 2:
                    description = "Request comms status variables";
                    break;
                case 1:
                    description = "Reset device";
                    break;
                case 0:
                    description = "Return message";
                    break;

                // By default
                default:
                    // The raw code is formatted in decimal, so a value with no case is still
                    // visible in the output and is not reported as an empty string.
                    description = String.Format("Unknown header code {0}", value);
                    break;
            }

            // Each case and the default assigns description, so the empty initial value is never
            // what this returns.
            return description;
        }

        /// <summary>
        /// Names a second set of header codes, which handleDescriptionMarkers reaches through type
        /// 255. Unlike publicHeaderDecode it takes no sub-command, and codes 1 to 143 have no names
        /// here. Its unknown text says 'internal', so this output can be told apart from the main
        /// table's, for example 'Unknown internal header code 12'.
        /// </summary>
        private string privateHeaderDecode(byte value)
        {
            string description = string.Empty;

            switch (value)
            {
                // 255 and 0 hold the paired texts 'Enter secure mode' and 'Exit secure mode', at
                // the two ends of the byte range. Every named code in between is 144 or higher.
                case 255:
                    description = "Enter secure mode";
                    break;
                // Several names here repeat texts that publicHeaderDecode uses under other
                // numbers. Both 254 here and 216 there read 'Request data storage availability',
                // and both 165 here and 65 there read 'Read indexed event log block'. A name alone
                // therefore does not tell which table produced it.
                case 254:
                    description = "Request data storage availability";
                    break;
                case 253:
                    description = "Read data block";
                    break;
                case 252:
                    description = "Write data block";
                    break;
                case 251:
                    description = "Read data element";
                    break;
                case 250:
                    description = "Fix checksum";
                    break;
                case 249:
                    description = "Memory external transfer";
                    break;
                case 248:
                    description = "Read peak";
                    break;
                case 247:
                    description = "Read flash";
                    break;
                case 246:
                    description = "Read drift";
                    break;
                case 245:
                    description = "Lock / unlock validation sensor";
                    break;
                case 244:
                    description = "Read window";
                    break;
                case 243:
                    description = "Stuff credit buffer";
                    break;
                case 242:
                    description = "Read adaptive window";
                    break;
                case 241:
                    description = "Read FM sensor";
                    break;
                case 240:
                    description = "Flash upload trigger 1";
                    break;
                case 239:
                    description = "Flash upload trigger 2";
                    break;
                case 238:
                    description = "Calibrate oscillator";
                    break;
                case 237:
                    description = "Ignore inhibits";
                    break;
                case 236:
                    description = "Read control sensors";
                    break;
                case 235:
                    description = "CMF select";
                    break;
                case 234:
                    description = "Enter calibration card";
                    break;
                case 233:
                    description = "Read validation errors";
                    break;
                case 232:
                    description = "Ratio data dump";
                    break;
                case 231:
                    description = "Scorpion data dump";
                    break;
                case 230:
                    description = "BNV parallel data";
                    break;
                case 229:
                    description = "Raw data dump";
                    break;
                case 228:
                    description = "Mean and sigma dump";
                    break;
                case 227:
                    description = "Limits dump";
                    break;
                case 226:
                    description = "Auto inhibit mode";
                    break;
                case 225:
                    description = "Read adaptive status";
                    break;
                case 224:
                    description = "Read last peak";
                    break;
                case 223:
                    description = "Read last window status flags";
                    break;
                case 222:
                    description = "Read conditioned peaks";
                    break;
                case 221:
                    description = "Read last conditioned peaks";
                    break;
                case 220:
                    description = "Production test box";
                    break;
                case 219:
                    description = "Image acquisition control";
                    break;
                case 218:
                    description = "Image acquisition data";
                    break;
                case 217:
                    description = "Grab image flash";
                    break;
                case 216:
                    description = "Nudge transport motor";
                    break;
                case 215:
                    description = "Execute SRAM test";
                    break;
                case 214:
                    description = "Serial loop-back test";
                    break;
                case 213:
                    description = "Read note corners";
                    break;
                case 212:
                    description = "Read raw barcode data";
                    break;
                case 211:
                    description = "Request extended bill id";
                    break;
                case 210:
                    description = "Nudge stacker motor";
                    break;
                case 209:
                    description = "Test lightbox";
                    break;
                case 208:
                    description = "Alt. image acquisition data";
                    break;
                case 207:
                    description = "Alt. grab image flash";
                    break;
                case 206:
                    description = "Read density sensor";
                    break;
                case 205:
                    description = "Read UV track data";
                    break;
                case 204:
                    description = "Set LED current";
                    break;
                case 203:
                    description = "Get LED current";
                    break;
                case 202:
                    description = "Read tach time";
                    break;
                case 201:
                    description = "Read supply voltages";
                    break;
                case 200:
                    description = "Download bill tables";
                    break;
                case 199:
                    description = "Begin bill table download";
                    break;
                case 198:
                    description = "Read stored firmware checksum";
                    break;
                case 197:
                    description = "Read TAOS runtime gains";
                    break;
                case 196:
                    description = "Runtime calibration control";
                    break;
                case 195:
                    description = "Request individual currency revision";
                    break;
                case 194:
                    description = "Virtual run control";
                    break;
                case 193:
                    description = "Write TAOS runtime gains";
                    break;
                case 192:
                    description = "Read string sensor";
                    break;
                case 191:
                    description = "Reset historical data";
                    break;
                case 190:
                    description = "Upload image acquisition data";
                    break;
                case 189:
                    description = "Read validation errors 2";
                    break;
                case 188:
                    description = "Read bill orientation";
                    break;
                case 187:
                    description = "Read last error code";
                    break;
                case 186:
                    description = "Start note deskew";
                    break;
                case 185:
                    description = "Read memory byte";
                    break;
                case 184:
                    description = "Write memory byte";
                    break;
                case 183:
                    description = "Terminate EP storage mode";
                    break;
                case 182:
                    description = "Read event log block";
                    break;
                case 181:
                    description = "Clear event log";
                    break;
                case 180:
                    description = "Read up-stack barcode sensor";
                    break;
                case 179:
                    description = "Fast reset device";
                    break;
                case 178:
                    description = "Read tape detection levels";
                    break;
                case 177:
                    description = "Unprotect production data block";
                    break;
                case 176:
                    description = "Read fatal error log block";
                    break;
                case 175:
                    description = "Clear fatal error log";
                    break;
                case 174:
                    description = "Read piezo";
                    break;
                case 173:
                    description = "Read hopper error log";
                    break;
                case 172:
                    description = "Read coin sensor waveform";
                    break;
                case 171:
                    description = "Spin rotor motor";
                    break;
                case 170:
                    description = "Program window";
                    break;
                case 169:
                    description = "Grab coin data";
                    break;
                case 168:
                    description = "Request coin event timing";
                    break;
                case 167:
                    description = "Payout simulation";
                    break;
                case 166:
                    description = "Clear all audit data contexts";
                    break;
                case 165:
                    description = "Read indexed event log block";
                    break;
                case 164:
                    description = "Clear indexed event log";
                    break;
                case 163:
                    description = "Read indexed memory block";
                    break;
                case 162:
                    description = "Write indexed memory block";
                    break;
                case 161:
                    description = "Read 16-bit piezo";
                    break;
                case 160:
                    description = "Read post-processing data";
                    break;
                case 159:
                    description = "Read RAM log";
                    break;
                case 158:
                    description = "Set opto parameters";
                    break;
                case 157:
                    description = "Read DIP switch";
                    break;
                case 156:
                    description = "Auto-calibrate sensors";
                    break;
                case 155:
                    description = "RAM clear";
                    break;
                case 154:
                    description = "Direct port control";
                    break;
                case 153:
                    description = "Read production data block";
                    break;
                case 152:
                    description = "Read LED switching level";
                    break;
                case 151:
                    description = "Read solenoid pull-in time";
                    break;
                case 150:
                    description = "Read buffered peaks";
                    break;
                case 149:
                    description = "Clear life audit counter";
                    break;
                case 148:
                    description = "Request life audit counter";
                    break;
                case 147:
                    description = "Modify life audit counter";
                    break;
                case 146:
                    description = "Read impedance flash";
                    break;
                case 145:
                    description = "Read impedance drift";
                    break;
                case 144:
                    description = "Read graph data";
                    break;
                case 0:
                    description = "Exit secure mode";
                    break;
                default:
                    description = String.Format("Unknown internal header code {0}", value);
                    break;
            }

            return description;
        }

        /// <summary>
        /// Only 255 is named, as 'Reserved'; every other byte comes back as 'Unknown expansion 4
        /// header code n'. publicHeaderDecode calls this for header 103 when it is given a
        /// sub-command between 0 and 255.
        /// </summary>
        public string publicHeaderExp4Decode(byte value)
        {
            string description = string.Empty;
            switch (value)
            {
                case 255:
                    description = "Reserved";
                    break;
                // By default
                default:
                    description = String.Format("Unknown expansion 4 header code {0}", value);
                    break;
            }
            return description;
        }

        /// <summary>
        /// Same shape as the expansion 4 table, reached through publicHeaderDecode header 102: 255
        /// is 'Reserved', and any other value, for example 0, gives 'Unknown expansion 3 header
        /// code 0'.
        /// </summary>
        public string publicHeaderExp3Decode(byte value)
        {
            string description = string.Empty;
            switch (value)
            {
                case 255:
                    description = "Reserved";
                    break;
                // By default
                default:
                    description = String.Format("Unknown expansion 3 header code {0}", value);
                    break;
            }
            return description;
        }

        /// <summary>
        /// Reached through publicHeaderDecode header 101. As in the other two reserved tables, the
        /// table number appears only in the wording of the unknown message; value 7, for example,
        /// gives 'Unknown expansion 2 header code 7'.
        /// </summary>
        public string publicHeaderExp2Decode(byte value)
        {
            string description = string.Empty;
            switch (value)
            {
                case 255:
                    description = "Reserved";
                    break;
                // By default
                default:
                    description = String.Format("Unknown expansion 2 header code {0}", value);
                    break;
            }
            return description;
        }

        /// <summary>
        /// The only expansion table with many entries. It is reached through publicHeaderDecode
        /// header 100, which handleDescriptionMarkers uses for type 100. Named values form three
        /// bands: 237 to 255, 158 to 200 and 42 to 50. Values 201 to 236, 51 to 157 and 0 to 41
        /// fall to the default, so 220, for example, gives 'Unknown expansion 1 header code 220'.
        /// </summary>
        public string publicHeaderExp1Decode(byte value)
        {
            string description = string.Empty;
            switch (value)
            {
                case 255:
                    description = "Request bill recycler activity register";
                    break;
                case 254:
                    description = "Modify recycler cassette inhibit status";
                    break;
                case 253:
                    description = "Request recycler cassette inhibit status";
                    break;
                case 252:
                    description = "Modify bill recycler routing status";
                    break;
                case 251:
                    description = "Request bill recycler routing status";
                    break;
                case 250:
                    description = "Modify bill recycler capacity";
                    break;
                case 249:
                    description = "Request bill recycler capacity";
                    break;
                case 248:
                    description = "Request individual dispense counter";
                    break;
                case 247:
                    description = "Request cassette dispense counter";
                    break;
                case 246:
                    description = "Request cassette holding counter";
                    break;
                case 245:
                    description = "Clear recycling audit counters";
                    break;
                case 244:
                    description = "Request cassette next bill type";
                    break;
                case 243:
                    description = "Request recycling module identifiers";
                    break;
                case 242:
                    description = "Store bills";
                    break;
                case 241:
                    description = "Emergency stop recycler";
                    break;
                case 240:
                    description = "Dispense bills";
                    break;
                case 239:
                    description = "Request bill recycler status";
                    break;
                case 238:
                    // The returned text keeps a trailing space after 'value', so an exact string
                    // match against it must include that space.
                    description = "Dispense bill value ";
                    break;
                case 237:
                    description = "Request bill value status";
                    break;
                case 200:
                    description = "Request retail fault code";
                    break;
                case 199:
                    description = "Request master coin channel id";
                    break;
                case 198:
                    description = "Read SDD file";
                    break;
                case 197:
                    description = "Read DDD file";
                    break;
                case 196:
                    description = "Select sleep mode";
                    break;
                case 195:
                    description = "Enter sleep state";
                    break;
                case 194:
                    description = "Exit sleep state";
                    break;
                case 193:
                    description = "Request coins out by type";
                    break;
                case 192:
                    description = "Purge by denomination to exit cup";
                    break;
                case 191:
                    description = "Purge by denomination to passive cashbox";
                    break;
                case 190:
                    description = "Purge by hopper to passive cashbox";
                    break;
                case 189:
                    description = "Purge active cashbox to exit cup";
                    break;
                case 188:
                    description = "Purge active cashbox to passive cashbox";
                    break;
                case 187:
                    description = "List change calculation algorithms";
                    break;
                case 186:
                    description = "Read active cashbox look-ahead buffer";
                    break;
                case 185:
                    description = "Perform self-audit";
                    break;
                case 184:
                    description = "Test front-panel display";
                    break;
                case 183:
                    description = "Nudge motor";
                    break;
                case 182:
                    description = "Force exception";
                    break;
                case 181:
                    description = "Set change calculation parameters";
                    break;
                case 180:
                    description = "Read change calculation parameters";
                    break;
                case 179:
                    description = "Set host identification strings";
                    break;
                case 178:
                    description = "Request change calculation algorithm";
                    break;
                case 177:
                    description = "Request service report";
                    break;
                case 176:
                    description = "Notify part replacement";
                    break;
                case 175:
                    description = "Modify build record";
                    break;
                case 174:
                    description = "Request exit cup sensor mode";
                    break;
                case 173:
                    description = "Request sleep mode";
                    break;
                case 172:
                    description = "Read electrical parameters";
                    break;
                case 171:
                    description = "Perform internal test cycle";
                    break;
                case 170:
                    description = "Enter bulk refill mode";
                    break;
                case 169:
                    description = "Exit bulk refill mode";
                    break;
                case 168:
                    description = "Modify debris flap control";
                    break;
                case 167:
                    description = "Read debris flap control";
                    break;
                case 166:
                    description = "Prime active cashbox";
                    break;
                case 165:
                    description = "Sample motor performance";
                    break;
                case 164:
                    description = "Door LED control";
                    break;
                case 163:
                    description = "Request replacement part number";
                    break;
                case 162:
                    description = "Purge active cashbox to hopper path";
                    break;
                case 161:
                    description = "Dispense from active cashbox";
                    break;
                case 160:
                    description = "Select escrow mode";
                    break;
                case 159:
                    description = "Request escrow mode";
                    break;
                case 158:
                    description = "Fast poll opto states";
                    break;
                case 50:
                    description = "Read cashless credit in state";
                    break;
                case 49:
                    description = "Issue cashless credit in command";
                    break;
                case 48:
                    description = "Read cashless credit out state";
                    break;
                case 47:
                    description = "Issue cashless credit out command";
                    break;
                case 46:
                    description = "Read validate ticket state";
                    break;
                case 45:
                    description = "Issue validate ticket command";
                    break;
                case 44:
                    description = "Read ticket generation state";
                    break;
                case 43:
                    description = "Issue ticket generation command";
                    break;
                case 42:
                    description = "Obtain ticket text";
                    break;
                default:
                    description = String.Format("Unknown expansion 1 header code {0}", value);
                    break;
            }
            return description;
        }

        /// <summary>
        /// Names values 0 to 13; handleDescriptionMarkers uses it for type 84. Its unknown text,
        /// 'Unknown data type n', is the same one remoteDownloadHeaderDecode produces, so an
        /// unknown value from either table cannot be told apart by text alone.
        /// </summary>
        public string controllerManifestHeaderDecode(byte value)
        {
            string description = string.Empty;
            switch (value)
            {
                case 0:
                    description = "Query device";
                    break;
                case 1:
                    description = "Software revision string";
                    break;
                case 2:
                    description = "Manufacturer id string";
                    break;
                case 3:
                    description = "Equipment category id string";
                    break;
                case 4:
                    description = "Product code string";
                    break;
                case 5:
                    description = "Serial number";
                    break;
                case 6:
                    description = "High / low level sensor status";
                    break;
                case 7:
                    description = "Hopper extended coin id string";
                    break;
                case 8:
                    description = "Hopper capacity";
                    break;
                case 9:
                    description = "Bootloader software revision";
                    break;
                case 10:
                    description = "Hopper type";
                    break;
                case 11:
                    description = "Database version";
                    break;
                case 12:
                    description = "Build code string";
                    break;
                case 13:
                    description = "PCB id";
                    break;
                default:
                    description = String.Format("Unknown data type {0}", value);
                    break;
            }
            return description;
        }

        /// <summary>
        /// Names values 243 to 255; handleDescriptionMarkers uses it for type 96. Everything below
        /// 243 falls to the shared 'Unknown data type n' text, so 0, for example, gives 'Unknown
        /// data type 0'.
        /// </summary>
        public string remoteDownloadHeaderDecode(byte value)
        {
            string description = string.Empty;
            switch (value)
            {
                case 255:
                    description = "Begin packet upload";
                    break;
                case 254:
                    description = "Upload packet data";
                    break;
                case 253:
                    description = "End packet upload & program";
                    break;
                case 252:
                    description = "Modify coin signature";
                    break;
                case 251:
                    description = "Request coin signature";
                    break;
                case 250:
                    description = "Verify coin signature";
                    break;
                case 249:
                    description = "Remove coin signature";
                    break;
                case 248:
                    description = "Request extended coin id";
                    break;
                case 247:
                    description = "Calculate ROM secure signature";
                    break;
                case 246:
                    description = "Blast key data";
                    break;
                case 245:
                    description = "Remove all coin signatures";
                    break;
                case 244:
                    description = "Request currency code";
                    break;
                case 243:
                    description = "Request coin issue";
                    break;
                default:
                    description = String.Format("Unknown data type {0}", value);
                    break;
            }
            return description;
        }

        /// <summary>
        ///  Add result to log file
        /// </summary>
        private void addResultToLogFile(string message)
        {
            // Each call writes one line: local time as dd-MMM-yyyy HH:mm:ss on a 24-hour clock, a
            // colon and a space, the message, then Environment.NewLine. The placeholders are
            // written in the order {2}: {0}{1} so that the timestamp comes first. MMM uses the
            // current culture's month abbreviation. AppendAllText opens and closes the file at
            // _logFP on every call and creates it if it is absent. This method does not check
            // _logResults, and IO exceptions reach the caller.
            System.IO.File.AppendAllText(_logFP, string.Format("{2}: {0}{1}", message, Environment.NewLine, DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss")));
        }

        /// <summary>
        ///  Retrieve diagnostic output
        /// </summary>
        private string getDiagnosticOutput()
        {
            // Replies are gathered into one block of text. The result is an empty string if the
            // poll fails or if the first reply is already the terminator.
            StringBuilder LogMessages = new StringBuilder();
            string dEchoMessage = string.Empty;
            // Diagnostic requests are issued only after sendPoll reports success. A device that
            // does not answer the poll therefore receives no diagnostic requests during this call.
            if (_cct.sendPoll())
            {
                do
                {
                    // Each request returns one chunk of text. The loop keeps requesting until a
                    // reply trims to '.' or to nothing, and nothing else limits how many times it
                    // repeats.
                    dEchoMessage = _cct.requestDiagnosticOutput();
                    // An optimisation for receiving the ack message
                    if (dEchoMessage.Trim() != "." && dEchoMessage.Trim() != "")
                    {
                        // Only non-terminator replies are kept. Each one is prefixed with a
                        // yyyyMMdd HH:mm:ss:fff local timestamp taken when the reply arrived, with
                        // a colon rather than a dot before the milliseconds. The reply itself is
                        // stored untrimmed, and AppendLine ends each entry with a newline.
                        LogMessages.AppendLine(string.Format("{0} {1}", DateTime.Now.ToString("yyyyMMdd HH:mm:ss:fff"), dEchoMessage));
                    }
                } while (dEchoMessage.Trim() != "." && dEchoMessage.Trim() != "");
            }
            return LogMessages.ToString();
        }

        /// <summary>
        ///  For logging purposes determine S/N of unit under test
        /// </summary>
        private void performBuildLogHeader(bool GetSerialNumber)
        {
            // Both serial numbers are read and stored in snForController and snForTest whether or
            // not _logResults is set, so the fields are refreshed even when nothing is written.
            // The reads happen before the banner is built, so the banner shows the values just
            // read.
            if (GetSerialNumber)
            {       
                snForController = _cct.getSerialNumber();
                // Only the DENOMINATOR_1 peripheral type is read here, and its result is the value
                // printed as the chassis serial in the banner.
                snForTest = _cct.getPeripheralSerialNumber(ccTalk.peripheralTypes.DENOMINATOR_1);
                // The banner starts with three newlines that separate it from earlier runs, then a
                // line of dashes, a title with both serials and the local time, and a closing line
                // of dashes. {0} supplies every newline. If the serials are integers, D6 pads them
                // to six digits, so 1234 prints as 001234.
                if (_logResults) File.AppendAllText(_logFP, string.Format("{0}{0}{0}------------------------------------------------------------------------{0}Scripted Test Result For Chassis SN {1:D6} {2} Controller {3:D6}{0}------------------------------------------------------------------------{0}", Environment.NewLine, snForTest, DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss"), snForController));
            }
            else
            {           
                // Without serial numbers the banner has no leading blank lines and shows only the
                // time. snForController and snForTest keep whatever values they last held.
                if (_logResults) System.IO.File.AppendAllText(_logFP, string.Format("------------------------------------------------------------------------{0}New Scripted Test Result {1} {0}------------------------------------------------------------------------{0}", Environment.NewLine, DateTime.Now.ToString("dd-MMM-yyyy HH:mm:ss")));
            }
        }
    }
}
