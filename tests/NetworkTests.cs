/*
 * Checks how DBLibManager finds networks, frames and signals once database files are opened
 * through DBLibAccess with a setup name and a list of application channels. Each test opens files
 * from Data/ with Files.Open, takes the manager from the access object and asserts lookups by
 * setup name, bus kind, channel mapping, node and frame path, and frame name or identifier. Lists
 * come back in the order the files were opened, so several assertions depend on the opening
 * sequence. The access object is disposed by a using block, which ends the session for every
 * network opened in it.
 */
namespace Vector.CANalyzer.DatabaseUtils.Tests
{
  using System;
  using System.Linq;
  using Vector.COMdbLib;
  using Xunit;

  public class NetworkTests
  {
    /// <summary>
    /// Builds a channel of any bus type, for the LIN, FlexRay and mixed cases that Files.CAN cannot
    /// express.
    /// </summary>
    private static ApplicationChannel Channel(uint number, BusType busType)
    {
      return new ApplicationChannel(number, busType);
    }

    //=========================================================================
    // Job 8: network by setup name and back
    //=========================================================================
    [Fact]
    public void SetupNameFindsTheNetworkAndWinsOverItsOwnName()
    {
      using (DBLibAccess access = new DBLibAccess(1))
      {
        Files.Open(access, "powertrain", Files.CAN(1));
        DBLibManager manager = access.DBLibManager;

        // GetNetwork takes the setup name passed to OpenDatabase, not the network's own name "PT",
        // so asking for "PT" below returns null.
        IDBNetwork network = manager.GetNetwork("powertrain");
        Assert.Equal("PT", network.Name);
        Assert.Equal("powertrain", manager.GetNetworkName(network));
        Assert.Null(manager.GetNetwork("PT"));

        // Once closed, the network is unknown and goes by its own name.
        access.CloseDatabase(network);
        Assert.Equal("PT", manager.GetNetworkName(network));
      }
    }

    //=========================================================================
    // Job 9: networks by bus kind
    //=========================================================================
    [Fact]
    public void NetworksAreSortedByBusKind()
    {
      using (DBLibAccess access = new DBLibAccess(1))
      {
        // Only powertrain, body and chassis land in the three lists below; v2x is opened too, and
        // each Assert.Single shows it is counted as none of CAN, LIN or FlexRay.
        foreach (string name in new[] { "powertrain", "body", "chassis", "v2x" })
        {
          Files.Open(access, name);
        }
        DBLibManager manager = access.DBLibManager;

        Assert.Equal("PT", Assert.Single(manager.GetAllCANBuses()).Name);
        Assert.Equal("Body", Assert.Single(manager.GetAllLINBuses()).Name);
        Assert.Equal("Chassis", Assert.Single(manager.GetAllFlexRayClusters()).Name);
      }
    }

    //=========================================================================
    // Job 10: networks by application channel
    //=========================================================================
    private static DBLibAccess OpenOnChannels()
    {
      // The access object is not disposed here; each caller wraps it in a using block. Gateway
      // shares CAN 1 with powertrain and adds CAN 2, autosar mixes CAN 3 with LIN 3, and v2x gets
      // no channel, giving the single, several, mixed and empty cases the tests below rely on.
      DBLibAccess access = new DBLibAccess(1);
      Files.Open(access, "powertrain", Files.CAN(1));
      Files.Open(access, "gateway", Files.CAN(1), Files.CAN(2));
      Files.Open(access, "body", Channel(1, BusType.BUS_TYPE_LIN));
      Files.Open(access, "chassis", Channel(1, BusType.BUS_TYPE_FLEXRAY));
      Files.Open(access, "autosar", Files.CAN(3), Channel(3, BusType.BUS_TYPE_LIN));
      Files.Open(access, "v2x");
      return access;
    }

    [Fact]
    public void ChannelFindsTheNetworksMappedToIt()
    {
      using (DBLibAccess access = OpenOnChannels())
      {
        DBLibManager manager = access.DBLibManager;

        // PT is listed before Gateway because powertrain was opened first; both have pure CAN
        // mappings, so GetAllNetworks, which also compares the mapping's bus type, returns the
        // same pair.
        Assert.Equal(new[] { "PT", "Gateway" }, manager.GetAllNetworksForAppChannel(Files.CAN(1)).Select(n => n.Name));
        Assert.Equal(new[] { "PT", "Gateway" }, manager.GetAllNetworks(Files.CAN(1)).Select(n => n.Name));
        Assert.Equal("Gateway", Assert.Single(manager.GetAllCANNetworksForChannel(2)).Name);
        Assert.Equal("Body", manager.GetLINNetworkForChannel(1).Name);
        Assert.Equal("Chassis", Assert.Single(manager.GetAllFlexRayClustersForChannel(1)).Name);
      }
    }

    [Fact]
    public void MappingTellsSingleNoneSeveralAndMixedChannels()
    {
      using (DBLibAccess access = OpenOnChannels())
      {
        DBLibManager manager = access.DBLibManager;

        AppChannelMapping single = manager.GetAppChannelMapping("powertrain");
        Assert.True(single.IsSingleChannel());
        Assert.Equal(1u, single.GetNrOfChannels());
        // With exactly one channel the mapping converts to that channel itself.
        Assert.Equal(Files.CAN(1), single.ConvertToAppChannel());

        AppChannelMapping several = manager.GetAppChannelMapping(manager.GetNetwork("gateway"));
        Assert.False(several.IsSingleChannel());
        Assert.False(several.MatchesNoChannel());
        Assert.Equal(new[] { Files.CAN(1), Files.CAN(2) }, several.GetAllAppChannels());
        Assert.Equal(new ushort[] { 1, 2 }, several.GetAllAppChannelNumbers());
        // A mapping over several channels of one bus type converts to the wildcard channel number
        // on that bus type rather than to either real channel.
        Assert.Equal(Files.CAN(AppChannelMapping.kChannelWildcard), several.ConvertToAppChannel());
        Assert.False(several.MatchesAppChannel(Channel(2, BusType.BUS_TYPE_LIN)));

        Assert.True(manager.GetAppChannelMapping("v2x").MatchesNoChannel());
        // An unknown setup name yields an empty mapping instead of an exception.
        Assert.True(manager.GetAppChannelMapping("unknown").MatchesNoChannel());
        Assert.Equal(BusType.BUS_TYPE_NONE, manager.GetAppChannelMapping("v2x").BusType);

        // Mixed bus types widen to any bus type.
        AppChannelMapping mixed = manager.GetAppChannelMapping("autosar");
        Assert.Equal(BusType.BUS_TYPE_ANY, mixed.BusType);
        // With BUS_TYPE_ANY only the channel number has to be mapped: FlexRay 3 matches because 3
        // is in the mapping, FlexRay 1 does not.
        Assert.True(mixed.MatchesAppChannel(Channel(3, BusType.BUS_TYPE_FLEXRAY)));
        Assert.False(mixed.MatchesAppChannel(Channel(1, BusType.BUS_TYPE_FLEXRAY)));
      }
    }

    [Fact]
    public void ChannelNumbersWildcardRangeAndBusTypeRules()
    {
      using (DBLibAccess access = OpenOnChannels())
      {
        DBLibManager manager = access.DBLibManager;

        // The wildcard matches every channel; any other number above the maximum throws.
        Assert.Equal(new[] { "PT", "Gateway", "Backbone" },
          manager.GetAllCANNetworksForChannel(AppChannelMapping.kChannelWildcard).Select(n => n.Name));
        // ToList enumerates the sequence, so the assertion holds whether the range check runs at
        // the call or during enumeration. Backbone, the autosar network, shows up for the wildcard
        // above through its CAN 3 entry.
        Assert.Throws<ArgumentException>(() => manager.GetAllCANNetworksForChannel(BusChannelsMax.MaxChannelNo + 1).ToList());
        // Channel 0 is not the wildcard and no network maps it, so the CAN list is empty; LIN
        // channel 2 likewise has no network and gives null.
        Assert.Empty(manager.GetAllCANNetworksForChannel(0));
        Assert.Null(manager.GetLINNetworkForChannel(2));

        // FlexRay channel 0, the wildcard and numbers above the maximum give nothing.
        Assert.Empty(manager.GetAllFlexRayClustersForChannel(0));
        Assert.Empty(manager.GetAllFlexRayClustersForChannel(AppChannelMapping.kChannelWildcard));
        Assert.Empty(manager.GetAllFlexRayClustersForChannel(BusChannelsMax.MaxChannelNo + 1));

        // GetAllNetworks also needs the mapping's own bus type.
        Assert.Equal("Backbone", Assert.Single(manager.GetAllNetworksForAppChannel(Files.CAN(3))).Name);
        // The autosar mapping has BUS_TYPE_ANY, so GetAllNetworks with a CAN channel rejects it,
        // while GetAllNetworksForAppChannel, which checks only the channel, finds Backbone.
        Assert.Empty(manager.GetAllNetworks(Files.CAN(3)));
      }
    }

    //=========================================================================
    // Job 11: find a signal on a C2X bus
    //=========================================================================
    [Fact]
    public void SignalIsFoundByNodeFrameAndNameInAnyCase()
    {
      using (DBLibAccess access = new DBLibAccess(1))
      {
        Files.Open(access, "v2x");
        DBLibManager manager = access.DBLibManager;
        // The cast throws InvalidCastException if the v2x file opens as any other network type.
        IC2XBus bus = (IC2XBus)manager.GetNetwork("v2x");

        // Node, frame and signal names are matched without regard to case: "car", "cam" and
        // "SPEED" find the node, CAM and Speed.
        IMappedSignal speed = manager.GetSignal(bus, "car", "cam", "SPEED");
        Assert.Equal("Speed", speed.Signal.Name);
        Assert.Equal("CAM", speed.FrameOrPDU.Name);

        // A nested frame is found by its __FramePath.
        IMappedSignal latitude = manager.GetSignal(bus, "Car", "cam.position", "latitude");
        Assert.Equal("Latitude", latitude.Signal.Name);
        Assert.Equal("Position", latitude.FrameOrPDU.Name);
      }
    }

    [Fact]
    public void UnknownNodeFrameOrSignalGivesNull()
    {
      using (DBLibAccess access = new DBLibAccess(1))
      {
        Files.Open(access, "v2x");
        DBLibManager manager = access.DBLibManager;
        IC2XBus bus = (IC2XBus)manager.GetNetwork("v2x");

        // Each call breaks one link of the path: an unknown node, a second node that yields no
        // match, a frame path that does not exist, and a real nested frame without Speed, which
        // shows the signal is searched only in the frame the path ends at.
        Assert.Null(manager.GetSignal(bus, "Truck", "CAM", "Speed"));
        Assert.Null(manager.GetSignal(bus, "Roadside", "CAM", "Speed"));
        Assert.Null(manager.GetSignal(bus, "Car", "CAM.Heading", "Speed"));
        Assert.Null(manager.GetSignal(bus, "Car", "CAM.Position", "Speed"));
      }
    }

    //=========================================================================
    // Job 12: find a frame
    //=========================================================================
    [Fact]
    public void FrameIsFoundInTheFirstNetworkOrOnlyOnTheChannel()
    {
      using (DBLibAccess access = new DBLibAccess(1))
      {
        Files.Open(access, "powertrain", Files.CAN(1));
        Files.Open(access, "gateway", Files.CAN(2));
        DBLibManager manager = access.DBLibManager;

        // Without a channel the first opened network that has EEC1 wins, here powertrain; naming
        // CAN 2 selects the gateway's EEC1, whose identifier differs in its lowest bit.
        Assert.Equal(0x8CF00400u, DBLibUtils.GetFrame(manager, "EEC1").ID);
        Assert.Equal(0x8CF00401u, DBLibUtils.GetFrame(manager, "EEC1", Files.CAN(2)).ID);
        // FdLog exists only in powertrain on CAN 1, so restricting the search to CAN 2 gives null.
        Assert.Null(DBLibUtils.GetFrame(manager, "FdLog", Files.CAN(2)));
        Assert.Null(DBLibUtils.GetFrame(manager, "Unknown"));

        // The identifier search follows the same rule: without a channel it scans every network
        // and reaches the gateway, and with CAN 2 it never sees powertrain's 0x8CF00400.
        Assert.Equal("Gateway", DBLibUtils.GetFrameByID(manager, 0x8CF00401).DBNetwork.Name);
        Assert.Equal("FdLog", DBLibUtils.GetFrameByID(manager, 0x98EF2100, Files.CAN(1)).Name);
        Assert.Null(DBLibUtils.GetFrameByID(manager, 0x8CF00400, Files.CAN(2)));
      }
    }
  }
}
