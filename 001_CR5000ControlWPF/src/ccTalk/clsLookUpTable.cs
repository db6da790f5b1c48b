/*
 * Translates numeric status codes returned by the recycler into readable text through two separate
 * static lookups: one for replies during remote programming and one for the programming check.
 * Each method takes an int, runs it through a switch of fixed codes and returns the matching
 * message. Neither method keeps state, so they can be called in any order and from any thread. The
 * two tables overlap heavily but differ in their default text and in several codes, so the same
 * number can give different text depending on which method is called.
 */
using System.Linq;

namespace ccTalk
{
    /// <summary>
    /// Collection of look up codes used in ccTalk
    /// </summary>
    public static class clsLookUpTable
    {
        /// <summary>
        /// Error codes that may be returned from Recycler during remote program
        /// </summary>
        public static string remoteReplyCodes(int value)
        {
            // The default is set before the switch so that any value without a case still gets a
            // message that carries the number, including negative values and values above 255. For
            // example, 300 gives "Unknown remote programming code 300". No exception is thrown for
            // unlisted input.
            string message = string.Format("Unknown remote programming code {0}", value);

            // Each case only overwrites message and breaks, so at most one assignment happens
            // before the return. Cases run in descending order, and gaps such as 246 to 241 have
            // no case and fall through to the default text.
            switch (value)
            {
                // The block from 247 to 255 covers packet size, file verification and access
                // errors. Codes 253, 250, 249, 248 and 247 exist only in this method;
                // programmingErrorCode returns "ACK" for them.
                case 255:
                    message = "Packet too short";
                    break;
                case 254:
                    message = "Packet too long";
                    break;
                case 253:
                    message = "Too much data";
                    break;
                case 252:
                    message = "File verification error type 1";
                    break;
                case 251:
                    message = "File verification error type 2";
                    break;
                case 250:
                    message = "File verification error type 3";
                    break;
                case 249:
                    message = "File verification error type 4";
                    break;
                case 248:
                    message = "Access denied type 1";
                    break;
                case 247:
                    message = "Access denied type 2";
                    break;
                case 240:
                    message = "Unsupported packet header";
                    break;
                case 239:
                    message = "Unsupported file format";
                    break;
                case 238:
                    message = "Non-matching product name";
                    break;
                case 237:
                    message = "Non-matching variant name";
                    break;
                case 236:
                    message = "Non-matching database version";
                    break;
                case 235:
                    message = "Mech does not support calibration";
                    break;
                case 234:
                    message = "Mech does not allow calibration";
                    break;
                case 233:
                    message = "Not supported by this software revision";
                    break;
                case 232:
                    message = "Key mis-match";
                    break;
                case 231:
                    message = "Sensor mis-match";
                    break;
                case 230:
                    message = "Non-matching key file index";
                    break;
                // Codes 215 to 220 report missing identification fields. None of the codes from
                // 198 to 236 has a case in programmingErrorCode.
                case 220:
                    message = "Missing product code";
                    break;
                case 219:
                    message = "Missing build code";
                    break;
                case 218:
                    message = "Missing software revision";
                    break;
                case 217:
                    message = "Missing serial number";
                    break;
                case 216:
                    message = "Missing database version";
                    break;
                case 215:
                    message = "Missing calibration info";
                    break;
                case 210:
                    message = "Coin data not uploaded / incomplete";
                    break;
                case 200:
                    message = "Internal neural network error";
                    break;
                case 199:
                    message = "Extra data not supported on this product";
                    break;
                case 198:
                    message = "Recharge counter expired";
                    break;
                // Codes 130 to 154 form three blocks of five, one per device as the messages name
                // it: the 150s for denominator 2, the 140s for denominator 1 and the 130s for the
                // coin acceptor. Within each block the last digit picks the same fault: 4 for
                // product name, 3 for variant name, 2 for database version, 1 for checksum and 0
                // for coin programming. So 143 and 133 differ only in the device.
                case 154:
                    message = "Non-matching product name on denominator 2";
                    break;
                case 153:
                    message = "Non-matching variant name on denominator 2";
                    break;
                case 152:
                    message = "Non-matching database version on denominator 2";
                    break;
                case 151:
                    message = "File checksum error on denominator 2";
                    break;
                case 150:
                    message = "Coin programming error on denominator 2";
                    break;
                case 144:
                    message = "Non-matching product name on denominator 1";
                    break;
                case 143:
                    message = "Non-matching variant name on denominator 1";
                    break;
                case 142:
                    message = "Non-matching database version on denominator 1";
                    break;
                case 141:
                    message = "File checksum error on denominator 1";
                    break;
                case 140:
                    message = "Coin programming error on denominator 1";
                    break;
                case 134:
                    message = "Non-matching product name on coin acceptor";
                    break;
                case 133:
                    message = "Non-matching variant name on coin acceptor";
                    break;
                case 132:
                    message = "Non-matching database version on coin acceptor";
                    break;
                case 131:
                    message = "File checksum error on coin acceptor";
                    break;
                case 130:
                    message = "Coin programming error on coin acceptor";
                    break;
                case 120:
                    message = "Unsupported encryption type";
                    break;
                case 119:
                    message = "Unrecognised command type";
                    break;
                case 118:
                    message = "Unrecognised peripheral address";
                    break;
                case 117:
                    message = "Illegal data address";
                    break;
                case 110:
                    message = "Bad BLOB format";
                    break;
                // Codes 101 to 103 appear only in this table. Codes 100, 110 and 117 to 120 map to
                // the same text in both methods.
                case 103:
                    message = "Unrecognised operation index";
                    break;
                case 102:
                    message = "Unrecognised coin label";
                    break;
                case 101:
                    message = "Failed coin signature verification";
                    break;
                case 100:
                    message = "Illegal coin position";
                    break;
                // Low codes report macro command failures per device. Code 2 is the coin acceptor,
                // and codes 3 to 6 are hoppers 1 to 4, so the hopper number is the code minus 2.
                // Codes 11 and 12 map to identical text here, so the message alone cannot tell the
                // two denominators apart.
                case 55:
                    message = "Failed to execute macro command on controller";
                    break;
                case 12:
                    message = "Failed to execute macro command on denominator";
                    break;
                case 11:
                    message = "Failed to execute macro command on denominator";
                    break;
                case 6:
                    message = "Failed to execute macro command on hopper 4";
                    break;
                case 5:
                    message = "Failed to execute macro command on hopper 3";
                    break;
                case 4:
                    message = "Failed to execute macro command on hopper 2";
                    break;
                case 3:
                    message = "Failed to execute macro command on hopper 1";
                    break;
                case 2:
                    message = "Failed to execute macro command on coin acceptor";
                    break;
            }

            // Returns either the matched text or the formatted unknown-code default, so the result
            // is never null.
            return message;
        }

        /// <summary>
        /// Error codes that may be returned from Recycler check for programming 
        /// </summary>
        public static string programmingErrorCode(int value)
        {
            // Unlike remoteReplyCodes, the default here is "ACK" rather than a message quoting the
            // number. So any value without a case comes back as "ACK": for example, 253, which the
            // other method reports as "Too much data", or a negative number.
            string message = "ACK";

            // Uses the same single-assignment switch as remoteReplyCodes; only the case list and
            // the default differ.
            switch (value)
            {
                case 255:
                    message = "Pakcet too short";
                    break;
                case 254:
                    message = "Packet too long";
                    break;
                case 252:
                    message = "File verification error type 1";
                    break;
                case 251:
                    message = "File verification error type 2";
                    break;
                case 240:
                    message = "Unsupported packet header";
                    break;
                case 239:
                    message = "Unsupported file format";
                    break;
                case 238:
                    message = "Non-matching product name";
                    break;
                case 237:
                    message = "Non-matching variant name";
                    break;
                // The device blocks here grow to six codes each by adding a last digit of 9 for
                // unsupported coin window format. So 149 to 154 belong to denominator 2, 139 to
                // 144 to denominator 1 and 129 to 134 to the coin acceptor, with the other last
                // digits meaning the same as in remoteReplyCodes.
                case 154:
                    message = "Non-matching product name on denominator 2";
                    break;
                case 153:
                    message = "Non-matching variant name on denominator 2";
                    break;
                case 152:
                    message = "Non-matching database version on denominator 2";
                    break;
                case 151:
                    message = "File checksum error on denominator 2";
                    break;
                case 150:
                    message = "Coin programming error on denominator 2";
                    break;
                case 149:
                    message = "Unsupported coin window format on denominator 2";
                    break;
                case 144:
                    message = "Non-matching product name on denominator 1";
                    break;
                case 143:
                    message = "Non-matching variant name on denominator 1";
                    break;
                case 142:
                    message = "Non-matching database version on denominator 1";
                    break;
                case 141:
                    message = "File checksum error on denominator 1";
                    break;
                case 140:
                    message = "Coin programming error on denominator 1";
                    break;
                case 139:
                    message = "Unsupported coin window format on denominator 1";
                    break;
                case 134:
                    message = "Non-matching product name on coin acceptor";
                    break;
                case 133:
                    message = "Non-matching variant name on coin acceptor";
                    break;
                case 132:
                    message = "Non-matching database version on coin acceptor";
                    break;
                case 131:
                    message = "File checksum error on coin acceptor";
                    break;
                case 130:
                    message = "Coin programming error on coin acceptor";
                    break;
                case 129:
                    message = "Unsupported coin window format on coin acceptor";
                    break;
                // Code 128 has no case in remoteReplyCodes, where it would produce the
                // unknown-code text, and it sits just below the coin acceptor block.
                case 128:
                    message = "Incompatible coin singulation disk";
                    break;
                case 120:
                    message = "Unsupported encryption type";
                    break;
                case 119:
                    message = "Unrecognised command type";
                    break;
                case 118:
                    message = "Unrecognised peripheral address";
                    break;
                case 117:
                    message = "Illegal data address";
                    break;
                case 110:
                    message = "Bad BLOB format";
                    break;
                // Codes 101 to 103, which remoteReplyCodes names, have no case here and return
                // "ACK".
                case 100:
                    message = "Illegal coin position";
                    break;
                // Code 66 appears only in this method. Code 55 names the main controller here,
                // while the other method's text for 55 only says controller.
                case 66:
                    message = "Failed to execute macro command on door controller";
                    break;
                case 55:
                    message = "Failed to execute macro command on main controller";
                    break;
                // Unlike the other table, 11 and 12 are told apart here as denominator 1 and 2.
                // Code 2 for the coin acceptor is absent, so it returns "ACK".
                case 12:
                    message = "Failed to execute macro command on denominator 2";
                    break;
                case 11:
                    message = "Failed to execute macro command on denominator 1";
                    break;
                case 6:
                    message = "Failed to execute macro command on hopper 4";
                    break;
                case 5:
                    message = "Failed to execute macro command on hopper 3";
                    break;
                case 4:
                    message = "Failed to execute macro command on hopper 2";
                    break;
                case 3:
                    message = "Failed to execute macro command on hopper 1";
                    break;
                // Code 0 is the only explicit success code. It gives "No failures detected", which
                // differs from the "ACK" default, whereas remoteReplyCodes(0) returns "Unknown
                // remote programming code 0".
                case 0:
                    message = "No failures detected";
                    break;
            }

            // Returns the case text, "No failures detected" for 0, or "ACK" for any other unlisted
            // value, so the result is never null.
            return message;
        }
    }
}
