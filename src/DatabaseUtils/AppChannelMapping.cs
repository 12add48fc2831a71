/*
 * Turns a list of application channels into one bus type plus a bit set of the channel numbers
 * used, then answers matching queries against that summary. The internal constructor takes the
 * first channel's bus type and switches to BUS_TYPE_ANY as soon as any channel differs. It also
 * sets bit number-1 for each channel number from 1 to BusChannelsMax.MaxChannelNo. A separate
 * single-channel field records whether the list had zero, one or several entries, using the
 * invalid and wildcard constants as markers.
 */
namespace Vector.CANalyzer.DatabaseUtils
{
  using Vector.CANalyzer.Database;
  using System.Collections;
  using System.Collections.Generic;

  public sealed class AppChannelMapping
  {
    /// <summary>
    /// 0xFFFF matches every channel in MatchesChannelNumber; stored in mSingleChannel, it marks a
    /// list of more than one channel.
    /// </summary>
    public const ushort kChannelWildcard = 0xFFFF;
    public const ushort kChannelInvalid = 0x0000;

    public BusType BusType
    {
      get { return mBusType; }
    }

    public bool MatchesBusType(BusType busType)
    {
      return busType == mBusType || busType == BusType.BUS_TYPE_ANY || mBusType == BusType.BUS_TYPE_ANY;
    }

    public bool MatchesChannelNumber(ushort channelNumber)
    {
      // Numbers above the maximum throw, except the wildcard, which matches every channel.
      if (channelNumber > BusChannelsMax.MaxChannelNo && channelNumber != kChannelWildcard)
        throw new System.ArgumentException("Invalid channel number given");

      // Channel numbers are 1-based while the bit array is 0-based, so channel 3 reads bit 2;
      // channel 0 never matches.
      return (channelNumber == kChannelWildcard || (channelNumber != kChannelInvalid && mChannels[channelNumber - 1]));
    }

    public bool IsSingleChannel()
    {
      return (mSingleChannel != kChannelInvalid && mSingleChannel != kChannelWildcard);
    }

    public bool MatchesNoChannel()
    {
      return mSingleChannel == kChannelInvalid;
    }

    public uint GetNrOfChannels()
    {
      uint count = 0;
      for (uint i = 0; i < BusChannelsMax.MaxChannelNo; ++i )
      {
        if( mChannels[(int)i] )
          ++count;
      }
      return count;
    }

    public ApplicationChannel ConvertToAppChannel()
    {
      return new ApplicationChannel(mSingleChannel, mBusType);
    }

    public bool MatchesAppChannel(ApplicationChannel appChannel)
    {
      return MatchesBusType(appChannel.BusType) &&
             MatchesChannelNumber((ushort)appChannel.ChannelNumber);
    }

    public IList<ApplicationChannel> GetAllAppChannels()
    {
      List<ApplicationChannel> appChannels = new List<ApplicationChannel>();

      // Converts bit indexes back to 1-based numbers, so bit 0 yields channel 1, and the results
      // come out in ascending order whatever the input order was.
      for (ushort  i = 1; i <= BusChannelsMax.MaxChannelNo; ++i)
      {
        if (mChannels[i - 1])
        {
          appChannels.Add(new ApplicationChannel(i, mBusType));
        }
      }

      return appChannels;
    }

    public IList<ushort> GetAllAppChannelNumbers()
    {
      List<ushort> channelNumbers = new List<ushort>();

      for (ushort i = 1; i <= BusChannelsMax.MaxChannelNo; ++i)
      {
        if (mChannels[i - 1])
        {
          channelNumbers.Add(i);
        }
      }

      return channelNumbers;
    }

    private BusType mBusType;
    private BitArray mChannels;
    private uint mSingleChannel;
    public readonly ushort kNrOfChannels = BusChannelsMax.MaxChannelNo;

    internal AppChannelMapping(IList<ApplicationChannel> appChannels)
    {
      mBusType = appChannels.Count > 0 ? appChannels[0].BusType : BusType.BUS_TYPE_NONE;
      mChannels = new BitArray(BusChannelsMax.MaxChannelNo, false);
      // Zero channels give kChannelInvalid, one gives that channel's own number, and two or more
      // give kChannelWildcard even if they share a number; IsSingleChannel, MatchesNoChannel and
      // ConvertToAppChannel read only this value.
      mSingleChannel = appChannels.Count == 0 ? kChannelInvalid : appChannels.Count == 1 ? appChannels[0].ChannelNumber : kChannelWildcard;

      foreach (ApplicationChannel appChannel in appChannels)
      {
        if (appChannel.BusType != mBusType)
        {
          mBusType = BusType.BUS_TYPE_ANY;
        }

        // Numbers outside 1..MaxChannelNo are left out of the bit set, but they still count toward
        // mSingleChannel and can still change the bus type.
        if (appChannel.ChannelNumber <= BusChannelsMax.MaxChannelNo &&
            appChannel.ChannelNumber != kChannelInvalid)
        {
          mChannels[(int)appChannel.ChannelNumber - 1] = true;
        }
      }
    }

    internal AppChannelMapping()
    {
      mBusType = BusType.BUS_TYPE_NONE;
      mSingleChannel = kChannelInvalid;
      mChannels = new BitArray(BusChannelsMax.MaxChannelNo, false);
    }
  }
}
