using System;
using System.Collections.Generic;

namespace ccTalk
{
  /// <summary>
  /// Class to hold the response from a CCTalk device, for easier passing and usage.
  /// </summary>
  public class clsCCTalkResponse
  {
    private bool _ack = false;
    /// <summary>
    /// This starts as an empty array rather than null, and reset returns it to that state.
    /// </summary>
    private byte[] _data = new byte[0];
    private string _txt = string.Empty;
    private int _dcum = 0;
    /// <summary>
    /// This stays at DateTime.MinValue until reset runs with the date type.
    /// </summary>
    private DateTime _dat;
    /// <summary>
    /// This stays null until reset is called, so reading error before the first reset throws
    /// NullReferenceException.
    /// </summary>
    private List<string> _err;
    private ccTalkLevelSensor _lvl;
    private ccTalkActivityRegister _ar;
    private ccTalkVerifyMoneyOut _vo;
    private ccTalkRetailFaultCode _rfc;
    private ccTalkInputStates _ins;
    private ccTalkOptoStates _ops;
    private int[] _mcc;
    private byte[] _sdd;
    private ccTalkNonFatalFaultCodes _nff;
    /// <summary>
    /// The starting value is UNEXPECTED_FAULT_DETECTED, and reset never changes it, so it holds
    /// until it is set directly.
    /// </summary>
    private coinProgrammingResponse _cpr = coinProgrammingResponse.UNEXPECTED_FAULT_DETECTED;

    /// <summary>
    /// Gets / sets the ack (acknowledgment) value of a peripheral reply
    /// </summary>
    public bool ack
    {
      get { return _ack; }
      set { _ack = value; }
    }

    /// <summary>
    /// Gets / sets raw data of a peripheral reply
    /// </summary>
    public byte[] rawData
    {
      get { return _data; }
      set { _data = value; }
    }

    /// <summary>
    /// Gets / sets text (string) data of a peripheral reply
    /// </summary>
    public string text
    {
      get { return _txt; }
      set { _txt = value; }
    }

    /// <summary>
    /// Gets / sets the cumulative decimal value for a peripheral response.
    /// </summary>
    public int decimalCumulative
    {
      get { return _dcum; }
      set { _dcum = value; }
    }

    /// <summary>
    /// Gets / sets DateTime data of a peripheral reply
    /// </summary>
    public DateTime date
    {
      get { return _dat; }
      set { _dat = value; }
    }

    /// <summary>
    /// Gets or sets error messages created when converting the peripheral reply.
    /// </summary>
    public List<string> errorMessage
    {
      get { return _err; }
      set { _err = value; }
    }

    /// <summary>
    /// Gets/sets the ccTalkLevelSensor information received from the peripheral
    /// </summary>
    public ccTalkLevelSensor level_sensor
    {
      get { return _lvl; }
      set { _lvl = value; }
    }

    /// <summary>
    /// Gets/sets the ccTalkActivityRegister information received from the peripheral
    /// </summary>
    public ccTalkActivityRegister activityRegister
    {
      get { return _ar; }
      set { _ar = value; }
    }

    /// <summary>
    /// Gets/sets the ccTalkVerifyMoneyOut information received from the peripheral
    /// </summary>
    public ccTalkVerifyMoneyOut verifyMoneyOut
    {
      get { return _vo; }
      set { _vo = value; }
    }

    /// <summary>
    /// Gets/sets the ccTalkRetailFaultCode information received from the peripheral
    /// </summary>
    public ccTalkRetailFaultCode retailFaultCode
    {
      get { return _rfc; }
      set { _rfc = value; }
    }

    /// <summary>
    /// Gets/sets the ccTalkInputStates information
    /// </summary>
    public ccTalkInputStates inputStates
    {
      get { return _ins; }
      set { _ins = value; }
    }

    /// <summary>
    /// Gets/sets the optoStates information
    /// </summary>
    public ccTalkOptoStates optoStates
    {
      get { return _ops; }
      set { _ops = value; }
    }

    /// <summary>
    /// Gets/sets the master coin count for a peripheral
    /// </summary>
    public int[] masterCoinCoint
    {
      get { return _mcc; }
      set { _mcc = value; }
    }

    /// <summary>
    /// Gets / sets peripheral SDD raw data
    /// </summary>
    public byte[] sddData
    {
      get { return _sdd; }
      set { _sdd = value; }
    }

    /// <summary>
    /// Gets/sets the ccTalkNonFatalFaultCodes information received from the peripheral
    /// </summary>
    public ccTalkNonFatalFaultCodes nonFatalFaultCodes
    {
      get { return _nff; }
      set { _nff = value; }
    }

    /// <summary>
    /// Gets / sets the coinProgramEnd data for a peripheral response.
    /// </summary>
    public coinProgrammingResponse coinProgramEnd
    {
      get { return _cpr; }
      set { _cpr = value; }
    }

    /// <summary>
    /// Gets whether any error messages were recorded for the peripheral response.
    /// </summary>
    public bool error { get { return _err.Count > 0; } }

    /// <summary>
    /// Class constructor.
    /// </summary>
    public clsCCTalkResponse()
    {
    }

    /// <summary>
    /// Resets the structure - reinitializing storage for data
    /// </summary>
    /// <param name="type">Type to reinitialize into</param>
    public void reset(ccTalkReplyType type)
    {
      // rawData is cleared for every type. Fields that belong to other reply types keep the values
      // from earlier replies.
      _data = new byte[0];
      switch (type)
      {
        case ccTalkReplyType.ACK:
          _ack = false;
          break;
        case ccTalkReplyType.date:
          // The Unix epoch stands in as the "no date" value.
          _dat = new DateTime(1970, 1, 1);
          break;
        case ccTalkReplyType.text:
          _txt = string.Empty;
          break;
        case ccTalkReplyType.decimal_cummulative:
          _dcum = 0;
          break;
        case ccTalkReplyType.decimal_cummulative_separators:
          _dcum = 0;
          break;
        case ccTalkReplyType.decimalValue:
          _txt = string.Empty;
          break;
        case ccTalkReplyType.comms_rev:
          _txt = string.Empty;
          break;
        case ccTalkReplyType.hopper_balance:
          _txt = string.Empty;
          _dcum = 0;
          break;
        case ccTalkReplyType.level_sensor:
          _lvl = new ccTalkLevelSensor();
          break;
        case ccTalkReplyType.activity_register:
          _ar = new ccTalkActivityRegister();
          break;
        case ccTalkReplyType.verify_money_out:
          _vo = new ccTalkVerifyMoneyOut();
          break;
        case ccTalkReplyType.retail_fault_code:
          _rfc = new ccTalkRetailFaultCode();
          break;
        case ccTalkReplyType.master_coin_count:
          // There are always 32 counters, and each starts at zero.
          _mcc = new int[32];
          break;
        case ccTalkReplyType.input_lines:
          _ins = new ccTalkInputStates();
          break;
        case ccTalkReplyType.opto_states:
          _ops = new ccTalkOptoStates();
          break;
        // The fast opto reply fills the same ccTalkOptoStates storage as the normal one.
        case ccTalkReplyType.opto_states_fast:
          _ops = new ccTalkOptoStates();
          break;
        case ccTalkReplyType.non_fatal_fault_codes:
          _nff = new ccTalkNonFatalFaultCodes();
          break;
      }
      // The error list is rebuilt for every type, including types with no case above, so error
      // reads false right after any reset.
      _err = new List<string>();
    }
  }
}
