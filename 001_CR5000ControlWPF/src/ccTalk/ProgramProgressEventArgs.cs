using System;

namespace ccTalk
{
  /// <summary>
  /// Overrides the EventArgs class to provide a local version which can be used to inform
  /// a caller of change in the programming progress of a device.
  /// </summary>
  public class ProgramProgressEventArgs : EventArgs
  {
    private int _cur = 0;
    private int _ttl = 0;
    /// <summary>
    /// The two-argument constructor keeps this default of All.
    /// </summary>
    private peripheralTypes _typ = peripheralTypes.All;

    /// <summary>
    /// Set/Get the current program progress position
    /// </summary>
    public int currentProgress
    {
      get { return _cur; }
      set { _cur = value; }
    }

    /// <summary>
    /// Set/Get the total program progress number (target number)
    /// </summary>
    public int totalProgress
    {
      get { return _ttl; }
      set { _ttl = value; }
    }

    /// <summary>
    /// Set/Get the typ of peripheral being programmed
    /// </summary>
    public peripheralTypes peripheralType
    {
      get { return _typ; }
      set { _typ = value; }
    }

    /// <summary>
    /// Class constructor, performing the setting of the current and total progress values.
    /// Binds the ppeRipheral type to all devices, so only applicable to a singl device devices
    /// usage.
    /// </summary>
    /// <param name="currentProgress">Current progress</param>
    /// <param name="totalProgress">Taregt progress</param>
    public ProgramProgressEventArgs(int currentProgress, int totalProgress)
    {
      // Both values are stored as given with no range check, so any percentage worked out from
      // them needs totalProgress above zero.
      _cur = currentProgress;
      _ttl = totalProgress;
    }

    /// <summary>
    /// Class constructor, performing the setting of the current and total progress values.
    /// This overload allows the peripheral type value to be set.
    /// </summary>
    /// <param name="currentProgress">Current progress</param>
    /// <param name="totalProgress">Taregt progress</param>
    public ProgramProgressEventArgs(int currentProgress, int totalProgress, peripheralTypes peripheralType)
    {
      _cur = currentProgress;
      _ttl = totalProgress;
      _typ = peripheralType;
    }
  }
}
