/*
 * Defines the numeric codes used when building and decoding ccTalk messages: coin programming
 * reply statuses, reply decoding modes, command sub-headers, peripheral bus addresses and indexes,
 * front panel LED selectors, service report codes, firmware file and manifest query types, and
 * solenoid bit values. The file holds only enum declarations, so nothing here runs or keeps state.
 * Every value in every enum fits in one unsigned byte (0 to 255). Each enum keeps the default int
 * underlying type, so converting to or from a message byte needs an explicit cast.
 */
using System.IO.Ports;

namespace ccTalk
{
    //ccTalk response values
    public enum coinProgrammingResponse
    {
        /// <summary>
        /// OK is 0 and every failure code is nonzero, so a zero test separates success from
        /// failure. Members are not declared in numeric order and no value repeats, so a received
        /// byte maps to at most one name. A byte with no member, such as 7, still casts to this
        /// type but keeps its bare number when printed.
        /// </summary>
        OK = 0,
        UNEXPECTED_FAULT_DETECTED = 1,
        /// <summary>
        /// The macro-failure codes for the acceptor (2), the hoppers (3 to 6), the DNM devices (11,
        /// 12) and the controller (55) equal the matching peripheralAddress values.
        /// </summary>
        MACRO_COMMAND_FAILED_ON_ACCEPTOR = 2,
        MACRO_COMMAND_FAILED_ON_HOPPER_1 = 3,
        MACRO_COMMAND_FAILED_ON_HOPPER_2 = 4,
        MACRO_COMMAND_FAILED_ON_HOPPER_3 = 5,
        MACRO_COMMAND_FAILED_ON_HOPPER_4 = 6,
        MACRO_COMMAND_FAILED_ON_DNM_1 = 11,
        MACRO_COMMAND_FAILED_ON_DNM_2 = 12,
        MACRO_COMMAND_FAILED_ON_CONTROLLER = 55,
        MACRO_COMMAND_FAILED_ON_DOOR_CONTROLLER = 66,

        INCOMPATIBLE_COIN_SINGULATION_DISK = 128,

        /// <summary>
        /// Per-device programming errors come in blocks ten apart with the same offsets: the
        /// acceptor block starts at 129, DNM_1 at 139 and DNM_2 at 149. For example, a file
        /// checksum error is base + 2, giving 131, 141 and 151.
        /// </summary>
        WINDOW_FORMAT_NOT_SUPPORTED_COIN_ACCEPTOR = 129,
        ERROR_ON_COIN_ACCEPTOR = 130,
        FILE_CHECKSUM_ERROR_COIN_ACCEPTOR = 131,
        NON_MATCHING_DB_VERSION_COIN_ACCEPTOR = 132,
        NON_MATCHING_VARIANT_NAME_COIN_ACCEPTOR = 133,
        NON_MATCHING_PRODUCT_NAME_COIN_ACCEPTOR = 134,
        
        WINDOW_FORMAT_NOT_SUPPORTED_DNM_1 = 139,
        ERROR_ON_DNM_1 = 140,
        FILE_CHECKSUM_ERROR_DNM_1 = 141,
        NON_MATCHING_DB_VERSION_DNM_1 = 142,
        NON_MATCHING_VARIANT_NAME_DNM_1 = 143,
        NON_MATCHING_PRODUCT_NAME_DNM_1 = 144,

        WINDOW_FORMAT_NOT_SUPPORTED_DNM_2 = 149,
        ERROR_ON_DNM_2 = 150,
        FILE_CHECKSUM_ERROR_DNM_2 = 151,
        NON_MATCHING_DB_VERSION_DNM_2 = 152,
        NON_MATCHING_VARIANT_NAME_DNM_2 = 153,
        NON_MATCHING_PRODUCT_NAME_DNM_2 = 154,

        BAD_BLOB_FORMAT = 110,

        ILLEGAL_DATA_ADDRESS = 117,
        UNRECOGNISED_PERIPHERAL_ADDRESS = 118,
        UNRECOGNISED_COMMAND_TYPE = 119,
        UNSUPPORTED_ENCRYPTION_TYPE = 120,

        ILLEGAL_COIN_POSITION = 100,
        UNSUPPORTED_FILE_FORMAT = 239,
        UNSUPPORTED_PACKET_HEADER = 240,
        /// <summary>
        /// 237 and 238 carry no device suffix, unlike the per-device variant and product name codes
        /// at 133/134, 143/144 and 153/154.
        /// </summary>
        NON_MATCHING_VARIANT_NAME = 237,
        NON_MATCHING_PRODUCT_NAME = 238,
        PACKET_TOO_SHORT = 255,
        PACKET_TOO_LONG = 254,
        FILE_VERIFY_ERROR_TYPE_2 = 251,
        FILE_VERIFY_ERROR_TYPE_1 = 252
    };

    //how HIDDevice.ReadCCTalk decodes a reply
    public enum ccTalkReplyType
    {
        /// <summary>
        /// Members have no explicit values, so each takes its position from 0: none = 0, ACK = 1,
        /// and so on up to coin_program_end = 19. Inserting or reordering a member shifts the
        /// number of every later one.
        /// </summary>
        none,
        ACK,
        text,
        decimal_cummulative,
        decimal_cummulative_separators,
        decimalValue,
        date,
        comms_rev,
        hopper_balance,
        level_sensor,
        activity_register,
        verify_money_out,
        retail_fault_code,
        master_coin_count,
        input_lines,
        opto_states,
        opto_states_fast,
        sdd_block,
        non_fatal_fault_codes,
        coin_program_end
    };

    //message ccTalk headers
    public enum ccTalkSubHeaderMech
    {
        // Upload
        BEGIN_PACKET_UPLOAD = 255,
        /// <summary>
        /// The three upload sub-headers take consecutive values counting down from 255.
        /// </summary>
        UPLOAD_PACKET_DATA = 254,
        END_PACKET_UPLOAD = 253,

        // Generic Coin Specification Programming
        DELETE_COIN_SPEC = 249,
        READ_EXTENDED_COIN_ID = 248,
        DELECT_ALL_COIN_SPECS = 245,
        READ_CURRENCY_CODE = 244,
        READ_COIN_ISSUE = 243,
    };

    /// <summary>
    /// Sub-header byte values are listed in descending order from 200 to 156, with gaps. A byte not
    /// listed has no name here.
    /// </summary>
    public enum ccTalkSubHeaderXchange
    {
        REQUEST_RETAIL_FAULT_CODE = 200,
        REQUEST_MASTER_COIN_CHANNEL = 199,
        REQUEST_SDD_FILE = 198,
        REQUEST_COINS_OUT_BY_TYPE = 193,
        PURGE_CASHBOX_TO_EXIT_CUP = 189,
        REQUEST_MAGAZINE_CONTENT = 186,
        SET_FRONT_PANEL_LED = 184,
        SET_HOST_ID_STRINGS = 179,
        REQUEST_SERVICE_REPORT = 177,
        ENTER_BULK_FILL_MODE = 170,
        EXIT_BULK_FILL_MODE = 169,
        MODIFY_DEBRIS_FLAP = 168,
        PRIME_MAGAZINE = 166,
        DOOR_CONTROL = 164,
        REQUEST_REPLACEMENT_PART = 163,
        DISPENSE_FROM_MAGAZINE = 161,
        FAST_POLL_OPTO_STATES = 158,
        REQUEST_NON_FATAL_ERROR_BUFFER = 157,
        REQUEST_DISPENSE_FAILURE_CODE = 156,
    };

    /// <summary>
    /// Bus address for each device. NONE (0) is the enum's zero value, so an unset field of this
    /// type reads as NONE. CONTROLLER is written in decimal (55 = 0x37), while the others are hex,
    /// and DOOR_CONTROLLER 0x3C is 60.
    /// </summary>
    public enum peripheralAddress
    {
        NONE = 0,
        CONTROLLER = 55,
        COIN_ACCEPTOR = 0x02,
        DENOMINATOR_1 = 0x0B,
        DENOMINATOR_2 = 0x0C,
        HOPPER_1 = 0x03,
        HOPPER_2 = 0x04,
        HOPPER_3 = 0x05,
        HOPPER_4 = 0x06,
        DOOR_CONTROLLER = 0x3c
    }; // set header value in send byte /Hopper addresses are in range 0x03..0x06

    /// <summary>
    /// A sequential index from 0 to 9, separate from peripheralAddress. COIN_ACCEPTOR (2) and the
    /// hoppers (3 to 6) share values with it. CONTROLLER (1 vs 55), the denominators (7 and 8 vs
    /// 0x0B and 0x0C) and DOOR (9 vs 0x3C) differ, so converting between the two enums needs a
    /// lookup, not a cast.
    /// </summary>
    public enum peripheralTypes
    {
        All = 0,
        CONTROLLER = 1,
        COIN_ACCEPTOR = 2,
        HOPPER_1 = 3,
        HOPPER_2 = 4,
        HOPPER_3 = 5,
        HOPPER_4 = 6,
        DENOMINATOR_1 = 7,
        DENOMINATOR_2 = 8,
        DOOR = 9
    };

    // subheadders for header 164
    public enum ccTalkSubFactoryMode
    {
        /// <summary>
        /// Apart from FACTORY_MODE_RESET = 0, the members cover every value from 147 to 255 exactly
        /// once, with documented and undocumented entries interleaved. Any received sub-header in
        /// that range therefore maps back to exactly one name.
        /// </summary>
        FACTORY_MODE_RESET = 0,
        AUTO_CAL_SENSORS = 156,
        READ_16BIT_PIEZO = 161,
        GRAB_COIN_DATA = 169,
        READ_ADAPTIVE_STATUS = 225,
        AUTO_INHIBIT_MODE = 226,
        MEAN_SIGMA_DUMP = 228,
        RAW_DATA_DUMP = 229,
        SCORPION_DATA_DUMP = 231,
        RATIO_DATA_DUMP = 232,
        CMF_SELECT = 235,
        READ_ADAPTIVE_WINDOW = 242,
        STUFF_CREDIT_BUFFER = 243,
        READ_WINDOW = 244,
        READ_FM = 241,
        READ_FLASH = 247,
        READ_PEAK = 248,
        MEMORY_TRANSFER = 249,
        DATA_BLOCK_STORAGE = 254,
        DATA_BLOCK_READ = 253,
        SERIAL_LOOPBACK_TEST = 214,
        DATA_BLOCK_WRITE = 252,
        READ_WORD = 251,
        MEMORY_FIX_CHK = 250,
        READ_DRIFT = 246,
        FLASH_UPLOAD_TRIG1 = 240,
        FLASH_UPLOAD_TRIG2 = 239,
        CALIBRATE_OSCILLATOR = 238,
        IGNORE_INHIBITS = 237,
        READ_CONTROL = 236,
        LOCK_SENSOR = 245, //undocumented
        ENTER_CAL_CARD = 234, //undocumented
        READ_VAL_ERRORS = 233, //undocumented
        BNV_PARALLEL_DATA = 230, //undocumented
        LIMITS_DUMP = 227, //undocumented
        READ_LAST_PEAK = 224, //undocumented
        READ_LAST_WINDOW_STATUS_FLAGS = 223, //undocumented
        READ_CONDITIONED_PEAK = 222, //undocumented
        READ_LAST_CONDITIONED_PEAK = 221, //undocumented
        PROD_TEST_BOX = 220, //undocumented
        IMAGE_ACQU_CONTROL = 219, //undocumented
        IMAGE_ACQU_DATA = 218, //undocumented
        IMAGE_ACQU_FLASH = 217, //undocumented
        NUDGE_TRANSPORT_MOTOR = 216, //undocumented
        EXECUTE_SRAM_TEST = 215, //undocumented
        READ_NOTE_CORNERS = 213, //undocumented
        READ_RAW_BARCODE_DATA = 212, //undocumented
        READ_EXTENDED_BILL_ID = 211, //undocumented
        NUDGE_STACKER_MOTOR = 210, //undocumented
        TEST_LIGHTBOX = 209, //undocumented
        IMAGE_ACQU_DATA_ALT = 208, //undocumented
        IMAGE_ACQU_FLASH_ALT = 207, //undocumented
        READ_DENSITY_SENSOR = 206, //undocumented
        READ_UV_TRACK = 205, //undocumented
        SET_LED_CURRENT = 204, //undocumented
        GET_LED_CURRENT = 203, //undocumented
        READ_TACH_TIME = 202, //undocumented
        READ_SUPPLY_VOLTAGES = 201, //undocumented
        SUCK_BILL_TABLE = 200, //undocumented
        BEGIN_BILL_DOWNLOAD = 199, //undocumented
        READ_STORED_ROM_CHECKSUM = 198, //undocumented
        READ_TAOS_RUNTIME_GAINS = 197, //undocumented
        RUNTIME_CAL_CONTROL = 196, //undocumented
        READ_INDIVIDUAL_CURRENCY_REV = 195, //undocumented
        VIRTUAL_RUN_CONTROL = 194, //undocumented
        WRITE_TAOS_RUNTIME_GAINS = 193, //undocumented
        READ_STRING_SENSOR = 192, //undocumented
        RESET_HISTORICAL_DATA = 191, //undocumented
        IMAGE_ACQU_DATA_REVERSE = 190, //undocumented
        READ_VAL_ERRORS_2 = 189, //undocumented
        READ_BILL_ORIENTATION = 188, //undocumented
        READ_LAST_ERROR_CODE = 187, //undocumented
        START_NOTE_DESKEW = 186, //undocumented
        READ_BYTE = 185, //undocumented
        WRITE_BYTE = 184, //undocumented
        TERMINATE_EP_STORAGE = 183, //undocumented
        EVENT_LOG_BLOCK_READ = 182, //undocumented
        EVENT_LOG_CLEAR = 181, //undocumented
        READ_UPSTACK_BARCODE = 180, //undocumented
        RESET_FAST = 179, //undocumented
        READ_TAPE_DETECTION_LEVELS = 178, //undocumented
        UNPROTECT_PRODUCTION_DATA_BLOCK = 177, //undocumented
        EVENT_FATAL_BLOCK_READ = 176, //undocumented
        EVENT_FATAL_CLEAR = 175, //undocumented
        READ_PIEZO = 174, //undocumented
        READ_HOPPER_ERROR_LOG = 173, //undocumented
        READ_COIN_SENSOR_WAVEFORM = 172, //undocumented
        SPIN_ROTOR_MOTOR = 171, //undocumented
        PROGRAM_WINDOW = 170, //undocumented
        READ_COIN_EVENT_TIMING = 168, //undocumented
        PAYOUT_SIMULATION = 167, //undocumented
        CLEAR_ALL_AUDIT_DATA_CONTEXTS = 166, //undocumented
        INDEXED_EVENT_LOG_BLOCK_READ = 165, //undocumented
        INDEXED_EVENT_LOG_CLEAR = 164, //undocumented
        READ_INDEXED_MEMORY_BLOCK = 163, //undocumented
        WRITE_INDEXED_MEMORY_BLOCK = 162, //undocumented
        READ_POST_PROCESSING_DATA = 160, //undocumented
        READ_RAM_LOG = 159, //undocumented
        SET_OPTO_PARAMS = 158, //undocumented
        READ_DIP_SWITCH = 157, //undocumented
        RAM_CLEAR = 155, //undocumented
        DIRECT_PORT_CONTROL = 154, //undocumented
        READ_PROD_DATA_BLOCK = 153, //undocumented
        READ_LED_SWITCHING_LEVEL = 152, //undocumented
        READ_SOLENOID_PULLIN_TIME = 151, //undocumented
        READ_BUFFERED_PEAKS = 150, //undocumented
        LIFE_CLEAR_AUDIT_COUNTER = 149, //undocumented
        LIFE_READ_AUDIT_COUNTER = 148, //undocumented
        LIFE_MOD_AUDIT_COUNTER = 147, //undocumented
        ENTER_FACTORY_MODE = 255, //undocumented
    };

    /// <summary>
    /// Indexes run from 1 to 8 with no zero member, so a default-initialised value of this type
    /// matches no name.
    /// </summary>
    public enum frontPanelLEDIndex
    {
        COIN_ACCEPTOR = 0x01, ////acceptor
        TRANSFER_CHAMBER_SORTER = 0x02, //// sorter
        ACTIVE_CASHBOX = 0x03, // // cashbox
        CONTROLLER = 0x04, // cc_peri_cart_payout controller
        HOPPER_1 = 0x05,
        HOPPER_2 = 0x06,
        HOPPER_3 = 0x07,
        HOPPER_4 = 0x08
    };

    public enum frontPanelLEDColor
    {
        /// <summary>
        /// AMBER's value 0x03 equals GREEN | RED (0x01 | 0x02) numerically.
        /// </summary>
        GREEN = 0x01,
        RED = 0x02,
        AMBER = 0x03
    };

    public enum serviceReportType
    {
        /// <summary>
        /// The three report kinds are numbered 0 to 2 in declaration order, so report type 0 is
        /// also the enum's default.
        /// </summary>
        self_healing_status = 0,
        cleaning_schedule = 1,
        part_replacement_schedule = 2
    };

    public enum serviceReportSelfHealing
    {
        /// <summary>
        /// Codes run from 1 to 10. Each jammed or faulty code is its empty code plus 5: for
        /// example, hopper_3_empty is 3 and hopper_3_jammed_faulty is 8, while active_cashbox_empty
        /// is 5 and active_cashbox_jammed_faulty is 10.
        /// </summary>
        hopper_1_empty = 1,
        hopper_2_empty = 2,
        hopper_3_empty = 3,
        hopper_4_empty = 4,
        active_cashbox_empty = 5,
        hopper_1_jammed_faulty = 6,
        hopper_2_jammed_faulty = 7,
        hopper_3_jammed_faulty = 8,
        hopper_4_jammed_faulty = 9,
        active_cashbox_jammed_faulty = 10
    };

    public enum serviceReportCleaningCodes
    {
        /// <summary>
        /// Values 1 to 8 line up with frontPanelLEDIndex for the acceptor (1), the sorter (2) and
        /// the hoppers (5 to 8). Slots 3 and 4 name different parts in the two enums.
        /// </summary>
        coin_acceptor = 0x01, //acceptor
        sorter = 0x02, // sorter
        transfer_track_denominator = 0x03,
        active_cashbox_denominator = 0x04,
        hopper_1 = 0x05,
        hopper_2 = 0x06,
        hopper_3 = 0x07,
        hopper_4 = 0x08
    };

    public enum serviceReportPartNumber
    {
        /// <summary>
        /// Values are contiguous from 0x01 to 0x14. The reserved members are named after their
        /// decimal value, for example reserved_18 = 0x12 = 18.
        /// </summary>
        chassis = 0x01,
        acceptor_with_disk_A = 0x02,
        acceptor_with_disk_B = 0x03,
        acceptor_with_disk_C = 0x04,
        acceptor_with_disk_D = 0x05,
        hopper_with_track_A = 0x06,
        hopper_with_track_B = 0x07,
        hopper_with_track_C = 0x08,
        active_cashbox = 0x09, // cashbox
        sorter_module = 0x0A,
        transfer_track_motor_module = 0x0B,
        main_controller_board_cartridge = 0x0C, // cc_peri_cart_payout controller
        battery = 0x0D,
        sorter_PCB = 0x0E,
        door_controller_board = 0x0F,
        exit_cup_full_sensor = 0x10,
        avalanche_wake_up_sensor = 0x11,
        reserved_18 = 0x12,
        reserved_19 = 0x13,
        reserved_20 = 0x14
    };

    public enum serviceReportReplacementParts
    {
        /// <summary>
        /// Values are contiguous from 0x01 to 0x0A. The hopper motors sit at 5 to 8, the same
        /// numbers the hoppers have in serviceReportCleaningCodes and frontPanelLEDIndex.
        /// </summary>
        acceptor_singulatory_motor = 0x01,
        acceptor_debris_flap_motor = 0x02,
        transfer_track_motor = 0x03,
        active_cashbox_motor = 0x04,
        hopper_1_motor = 0x05,
        hopper_2_motor = 0x06,
        hopper_3_motor = 0x07,
        hopper_4_motor = 0x08,
        sorter_solenoids = 0x09,
        battery = 0x0A,
    };

    //Manifest
     public enum firmwareFileType
    {
        /// <summary>
        /// NONE is 0, so an unset field of this type reads as NONE rather than as a real file type.
        /// </summary>
        NONE = 0,
        FIRMWARE = 1,
        COINSPEC = 2,
        COINMACRO = 3
    };

    public enum firmwareProgramFeedback
    {
        /// <summary>
        /// OK is 0, and the three errors are numbered 1 to 3 in the order start, block, end.
        /// </summary>
        OK = 0,
        ERROR_AT_START = 1,
        ERROR_IN_BLOCK = 2,
        ERROR_AT_END = 3,
    };

    public enum manifestInformationTypes
    {
        /// <summary>
        /// Query types are contiguous from 0 to 13, and QUERY_FITTED is also the enum's zero
        /// default.
        /// </summary>
        QUERY_FITTED = 0,
        SOFTWARE_REVISION = 1,
        MANUFACTURER_ID = 2,
        EQUIPMENT_CATEGORY = 3,
        PRODUCT_CODE = 4,
        SERIAL_NO = 5,
        LEVEL_SENSOR = 6,
        HOPPER_EXTENDED_COIN_ID = 7,
        HOPPER_CAPACITY = 8,
        BOOTLOADER_REVISION = 9,
        HOPPER_TYPE = 10,
        DATABASE_VERSION = 11,
        BUILD_CODE = 12,
        PCB_ID = 13
    };

    public enum solenoidValues
    {
        /// <summary>
        /// Each value is a single bit, so the eight together fill one byte (0xFF) and can be
        /// combined with |. For example, SORTER_HOPPER_2 | TRANSFER_TO_CASHBOX gives 0x22. The enum
        /// has no [Flags] attribute, so ToString on such a combination prints the number 34 rather
        /// than the member names.
        /// </summary>
        SORTER_HOPPER_1 = 0x01,
        SORTER_HOPPER_2 = 0x02,
        SORTER_HOPPER_3 = 0x04,
        SORTER_HOPPER_4 = 0x08,
        EXIT_CUP_ENTRY = 0x10,
        TRANSFER_TO_CASHBOX = 0x20,
        CASHBOX_TO_TRANSFER = 0x40,
        VALIDATOR_ACCEPT = 0x80
    };
}
