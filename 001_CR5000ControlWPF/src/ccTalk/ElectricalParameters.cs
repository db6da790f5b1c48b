using System;
using System.Linq;

namespace ccTalk
{
  /// <summary>
  /// Implements the electrical parameter values structure in the SDD -- but leaving out the
  /// pressure, and temperature is actal value (deg. C) and not A/D count
  /// </summary>
  public class ElectricalParameters
  {
    /// <summary>
    /// This is the scaling factor used in the old CROSS - other versions might be different
    /// </summary>
    private const double SF_VOLTAGE_24V = 8.137E-3;
    /// <summary>
    /// This is the scaling factor used in the old CROSS - other versions might be different
    /// </summary>
    private const double SF_VOLTAGE_5V = 3.223E-3;
    /// <summary>
    /// This is the scaling factor used in the old CROSS - other versions might be different
    /// </summary>
    private const double SF_CURRENT_5 = 3.223E-4; //mulitply by 0.0003223
    /// <summary>
    /// This is the scaling factor used in the old CROSS - other versions might be different
    /// </summary>
    private const double SF_CURRENT_TCRMOTOR = 7.976E-4;//mulitply by 0.0007976
    /// <summary>
    /// This is the scaling factor used in the old CROSS - other versions might be different
    /// </summary>
    private const double SF_CURRENT_HOPPERS_CASHBOX = 1.611E-3; //mulitply by 0.001611
    /// <summary>
    /// This is the scaling factor used in the old CROSS - other versions might be different.  This refers to the
    /// switched path power rail rather than validator denominat sorter as the naming suggests.
    /// </summary>
    private const double SF_CURRENT_VALIDATOR_DENOM_SORTER = 1.611E-3;
    /// <summary>
    /// This is the scaling factor used in the old CROSS - other versions might be different.
    /// </summary>
    private const double SF_VOLTAGE_BATTERY = 3.223E-3;
    /// <summary>
    /// Temperature, this assosciated with raw A/D (directly from _PAM) and not the filtered ADC, check for errata
    /// </summary>
    private const double SF_TEMP = 0.1;

    /// <summary>
    /// 24V Rail Voltage (V)
    /// </summary>
    double rv24 = 0.0;
    /// <summary>
    /// 5V Rail Voltage (V)
    /// </summary>
    double rv5 = 0.0;
    /// <summary>
    /// 5V Rail Current (mA)
    /// </summary>
    double ri5 = 0.0;
    /// <summary>
    /// Battery Rail Voltage (V)
    /// </summary>
    double bv = 0.0;
    //Ignore Battery Rail Current
    /// <summary>
    /// Transfer Track Motor Current (mA)
    /// </summary>
    double ttmi = 0.0;
    /// <summary>
    /// Hoppers and Active Cashbox Current (mA) (SDD used to support I_TC_MOT that was the transfer track motor)
    /// </summary>
    double haci = 0.0;
    /// <summary>
    /// Validator/Denom/Sorter Current (mA) (SDD used to support I_ADD_PER that was validator, denom, sorter)
    /// </summary>
    double vdsi = 0.0;
    /// <summary>
    /// Controller Board Temperature (degreesC)
    /// </summary>
    double cCnt = 0.0;
    /// <summary>
    /// Hopper1 Board Temperature (degreesC)
    /// </summary>
    double cHpr1 = 0.0;
    /// <summary>
    /// Hopper2 Board Temperature (degreesC)
    /// </summary>
    double cHpr2 = 0.0;
    /// <summary>
    /// Hopper3 Board Temperature (degreesC)
    /// </summary>
    double cHpr3 = 0.0;
    /// <summary>
    /// Hopper4 Board Temperature (degreesC)
    /// </summary>
    double cHpr4 = 0.0;
    /// <summary>
    /// Door Controller (DMC10) Board Temperature (degreesC) (supported by SDD I_DOR_CNT)
    /// </summary>
    double cDor = 0.0;
    /// <summary>
    /// Transfer Track Motor Board Temperature (degreesC) (supported by SDD I_TRF_CNT)
    /// </summary>
    double cTrf = 0.0;
    /// <summary>
    /// Active Cashbox Motor Board Temperature (degreesC) (supported by SDD I_ACB_CNT)
    /// </summary>
    double cAcb = 0.0;

    #region constructors

    /// <summary>
    /// Class constructor, just instantiates the class
    /// </summary>
    public ElectricalParameters()
    {
    }

    /// <summary>
    /// Class constructor, which is an overload taking the active _pam electrical status data and returns the
    /// properties of this list.
    /// 
    /// Note: mismatch between L/E and B/E (as defined in SDD Coin version (sADDNI 1.34)
    /// PARAM_TYPE                   PARAM_TRANSACTION            VALUE_TYPE     UNITS             DEVICE_TYPE
    /// P_I_RAIL_24                  R_I_RAIL_24                  int16          SF_CURRENT_24     UBR/TRR
    /// P_V_RAIL_24                  R_V_RAIL_24                  int16          SF_VOLTAGE_24     UBR/TRR
    /// P_I_RAIL_5                   R_I_RAIL_5                   int16          SF_CURRENT_5      UBR
    /// P_V_RAIL_5                   R_V_RAIL_5                   int16          SF_VOLTAGE_5      UBR
    /// P_I_TC_MOT                   R_I_TC_MOT                   int16          SF_CURRENT_TRACK  UBR/TRR
    /// P_I_TC_MOT                   R_I_PER                      int16          SF_CURRENT_TRACK  UBR/TRR
    /// P_I_SO_MOT                   R_I_RAIL_5                   int16          SF_CURRENT_SORTER TRR
    /// P_V_RAIL_ADDL                R_V_RAIL_BATT                int16          SF_VOLTAGE_BATT   UBR/TRR
    /// P_T_CO                       R_T_CO                       int8           SF_TEMP           UBR/TRR
    /// P_T_HOP1                     R_T_HOP1                     int8           SF_TEMP           UBR/TRR
    /// P_T_HOP2                     R_T_HOP2                     int8           SF_TEMP           UBR/TRR
    /// P_T_HOP3                     R_T_HOP3                     int8           SF_TEMP           UBR/TRR
    /// P_T_HOP4                     R_T_HOP4                     int8           SF_TEMP           UBR/TRR
    /// P_T_DO_MOT                   R_T_DO_MOT                   int8           SF_TEMP           UBR/TRR
    /// P_T_TC_MOT                   R_T_TC_MOT                   int8           SF_TEMP           UBR/TRR
    /// P_T_SO_MOT                   R_T_SO_MOT                   int8           SF_TEMP           UBR/TRR
    /// </summary>
    /// <param name="values"></param>
    public ElectricalParameters(byte[] values)
    {
      // The first four bytes of the reply come before the measurements, so decoding starts at
      // offset 4.
      int index = 4;
      // Ten Int16 values take 20 bytes after the offset. A shorter array leaves every field at
      // 0.0, and a null array throws before this check.
      if (values.Length >= (index + 20))
      {
        // BitConverter reads in the host's byte order. For example, raw 2950 × 8.137E-3 ≈ 24.004
        // V.
        rv24 = ConvertValue(BitConverter.ToInt16(values, index), SF_VOLTAGE_24V);
        rv5 = ConvertValue(BitConverter.ToInt16(values, index + 2), SF_VOLTAGE_5V);
        // For example, raw 1000 × 3.223E-4 = 0.3223.
        ri5 = ConvertValue(BitConverter.ToInt16(values, index + 4), SF_CURRENT_5);
        ttmi = ConvertValue(BitConverter.ToInt16(values, index + 6), SF_CURRENT_TCRMOTOR);
        haci = ConvertValue(BitConverter.ToInt16(values, index + 8), SF_CURRENT_HOPPERS_CASHBOX);
        // SF_CURRENT_HOPPERS_CASHBOX and SF_CURRENT_VALIDATOR_DENOM_SORTER both hold 1.611E-3, so
        // either constant gives the same value here.
        vdsi = ConvertValue(BitConverter.ToInt16(values, index + 10), SF_CURRENT_HOPPERS_CASHBOX);
        bv = ConvertValue(BitConverter.ToInt16(values, index + 12), SF_VOLTAGE_BATTERY);
        // Each temperature takes two bytes, like the other fields, at 0.1 per count. For example,
        // raw 253 gives 25.3. The four hopper temperatures and cAcb are never filled by this
        // constructor and stay 0.0.
        cCnt = ConvertValue(BitConverter.ToInt16(values, index + 14), SF_TEMP);
        cDor = ConvertValue(BitConverter.ToInt16(values, index + 16), SF_TEMP);
        cTrf = ConvertValue(BitConverter.ToInt16(values, index + 18), SF_TEMP);
      }
    }

    #endregion

    /// <summary>
    /// Helper function to perform a value with scaling factor conversion.
    /// </summary>
    /// <param name="Value">Raw value read from SDD reply</param>
    /// <param name="ScalingFactor">Scaling factor as defined in SDD as regards units etc.</param>
    /// <returns>A value - depending on scaling provided.</returns>
    private double ConvertValue(Int16 Value, double ScalingFactor)
    {
      // A negative raw count gives a negative result. The largest raw value is 32767, which at
      // 8.137E-3 gives about 266.6.
      return Value * ScalingFactor;
    }

    #region accessor members

    /// <summary>
    /// Gets/Sets 24V Rail Voltage (V)
    /// </summary>
    public double VoltageRail24
    {
      get { return rv24; }
      set { rv24 = value; }
    }
    /// <summary>
    /// Gets/Sets 5V Rail Voltage (V)
    /// </summary>
    public double VoltageRail5
    {
      get { return rv5; }
      set { rv5 = value; }
    }
    /// <summary>
    /// Gets/Sets Battery Rail Voltage (V)
    /// </summary>
    public double VoltageBattery
    {
      get { return bv; }
      set { bv = value; }
    }
    /// <summary>
    /// Gets/Sets 5V Rail Current (mA)
    /// </summary>
    public double CurrentRail5
    {
      get { return ri5; }
      set { ri5 = value; }
    }
    /// <summary>
    /// Gets/Sets Transfer Track Motor Current (mA)
    /// </summary>
    public double CurrentTransferTrackMotor
    {
      get { return ttmi; }
      set { ttmi = value; }
    }
    /// <summary>
    /// Gets/Sets Hoppers and Active Cashbox Current (mA) (SDD used to support I_TC_MOT that was the transfer track motor)
    /// </summary>
    public double CurrentHoppersActiveCashbox
    {
      get { return haci; }
      set { haci = value; }
    }
    /// <summary>
    /// Gets/Sets Validator/Denom/Sorter Current (mA) (SDD used to support I_ADD_PER that was validator, denom, sorter)
    /// </summary>
    public double CurrentValidatorDenominatorSorter
    {
      get { return vdsi; }
      set { vdsi = value; }
    }
    /// <summary>
    /// Gets/Sets Controller Board Temperature (degreesC)
    /// </summary>
    public double TempController
    {
      get { return cCnt; }
      set { cCnt = value; }
    }
    /// <summary>
    /// Gets/Sets Hopper1 Board Temperature (degreesC)
    /// </summary>
    public double TempHopper1
    {
      get { return cHpr1; }
      set { cHpr1 = value; }
    }
    /// <summary>
    /// Gets/Sets Hopper2 Board Temperature (degreesC)
    /// </summary>
    public double TempHopper2
    {
      get { return cHpr2; }
      set { cHpr2 = value; }
    }
    /// <summary>
    /// Gets/Sets Hopper3 Board Temperature (degreesC)
    /// </summary>
    public double TempHopper3
    {
      get { return cHpr3; }
      set { cHpr3 = value; }
    }
    /// <summary>
    /// Gets/Sets Hopper4 Board Temperature (degreesC)
    /// </summary>
    public double TempHopper4
    {
      get { return cHpr4; }
      set { cHpr4 = value; }
    }
    /// <summary>
    /// Gets/Sets Door Controller Board Temperature (degreesC) (supported by SDD I_DOR_CNT)
    /// </summary>
    public double TempDoorController
    {
      get { return cDor; }
      set { cDor = value; }
    }
    /// <summary>
    /// Gets/Sets Transfer Track Motor Board Temperature (degreesC) (supported by SDD I_TRF_CNT)
    /// </summary>
    public double TempTransferTrackMotor
    {
      get { return cTrf; }
      set { cTrf = value; }
    }
    /// <summary>
    /// Gets/Sets Active Cashbox Motor Board Temperature (degreesC) (supported by SDD I_ACB_CNT)
    /// </summary>
    public double TempActiveCashboxMotor
    {
      get { return cAcb; }
      set { cAcb = value; }
    }

    #endregion
  }
}
