namespace Vector.CANalyzer
{
  /////////////////////////////////////////////////////////////////////////////
  /// <summary>
  ///   The kinds of bus an application channel can belong to.
  /// </summary>
  /////////////////////////////////////////////////////////////////////////////
  public enum BusType
  {
    BUS_TYPE_NONE,
    BUS_TYPE_CAN,
    BUS_TYPE_LIN,
    BUS_TYPE_FLEXRAY,
    BUS_TYPE_ANY
  }

  /////////////////////////////////////////////////////////////////////////////
  /// <summary>
  ///   The highest application channel number of a bus.
  /// </summary>
  /////////////////////////////////////////////////////////////////////////////
  public static class BusChannelsMax
  {
    public const ushort MaxChannelNo = 32;
  }

  /////////////////////////////////////////////////////////////////////////////
  /// <summary>
  ///   An application channel: a channel number on a bus type. Two channels are
  ///   equal when both parts are.
  /// </summary>
  /////////////////////////////////////////////////////////////////////////////
  public struct ApplicationChannel
  {
    //=========================================================================
    // Constructors
    //=========================================================================
    public ApplicationChannel(uint channelNumber, BusType busType)
    {
      m_ChannelNumber = channelNumber;
      m_BusType = busType;
    }

    //=========================================================================
    // Properties
    //=========================================================================
    public uint ChannelNumber
    {
      get { return m_ChannelNumber; }
    }

    public BusType BusType
    {
      get { return m_BusType; }
    }

    //=========================================================================
    // Private Members
    //=========================================================================
    private readonly uint m_ChannelNumber;
    private readonly BusType m_BusType;
  }
}
