/*
 * Exercises the static helpers in DBLibUtils, DBLibUtilsJ1939 and DBLibUtilsPDUStreaming, plus the
 * SimSetupNetworkNames table. Database-backed tests open a file with Files.Open, fetch a frame by
 * name with DBLibUtils.GetFrame and pass it or its mapped signals to the helper under test; the
 * J1939 identifier tests need no database and only check bit arithmetic on identifiers. One test
 * switches the static PduStreamingForFlexRayActive flag and restores it in a finally block,
 * because that flag is shared by every caller. The SimSetupNetworkNames tests build a fresh table
 * each time and check that a channel and a name stay paired one to one.
 */
namespace Vector.CANalyzer.DatabaseUtils.Tests
{
  using System.Linq;
  using Vector.COMdbLib;
  using Xunit;

  public class UtilsTests
  {
    //=========================================================================
    // Job 13: LIN initial value into a datafield
    //=========================================================================
    private static IFrameOrPDU OpenDoorInit(DBLibAccess access)
    {
      // Only body is opened, so GetFrame finds DoorInit there; a name missing from the file would
      // give null, and LinSignal would then throw on the null frame.
      Files.Open(access, "body", new ApplicationChannel(1, BusType.BUS_TYPE_LIN));
      return DBLibUtils.GetFrame(access.DBLibManager, "DoorInit");
    }

    private static IMappedSignal LinSignal(IFrameOrPDU frame, string name)
    {
      // Single throws unless exactly one mapped signal has the name, so a duplicate or missing
      // signal fails the test here rather than inside the helper call.
      return frame.MappedSignals.Single(signal => signal.Signal.Name == name);
    }

    [Fact]
    public void LinInitialValuesAreWrittenIntoTheDatafield()
    {
      using (DBLibAccess access = new DBLibAccess(1))
      {
        IFrameOrPDU frame = OpenDoorInit(access);
        // Eight zero bytes, the largest LIN frame; each successful call writes only its own
        // signal's bytes, so the second call keeps the 5 written for Level.
        byte[] datafield = new byte[8];
        Assert.True(DBLibUtils.LinSetSignalInitialValue(datafield, LinSignal(frame, "Level"), LINBaseProtocolVersion.kLINBaseProtocol2x));
        Assert.True(DBLibUtils.LinSetSignalInitialValue(datafield, LinSignal(frame, "Key"), LINBaseProtocolVersion.kLINBaseProtocol2x));
        // For the 2x version Level puts 5 into byte 0 and Key's bytes land as 1, 2, 3 in bytes 1
        // to 3.
        Assert.Equal(new byte[] { 5, 1, 2, 3, 0, 0, 0, 0 }, datafield);
      }
    }

    [Fact]
    public void LinByteArrayIsReversedForTheOtherVersionAndBadInputIsRefused()
    {
      using (DBLibAccess access = new DBLibAccess(1))
      {
        IFrameOrPDU frame = OpenDoorInit(access);
        byte[] datafield = new byte[8];
        IMappedSignal key = LinSignal(frame, "Key");
        Assert.True(DBLibUtils.LinSetSignalInitialValue(datafield, key, LINBaseProtocolVersion.kLINBaseProtocol1x));
        // For the 1x version the same three bytes are written reversed, 3, 2, 1, into the same
        // positions.
        Assert.Equal(new byte[] { 0, 3, 2, 1, 0, 0, 0, 0 }, datafield);

        // A null datafield, a null signal and the Plain signal each return false, and the
        // datafield keeps the bytes written above, as the last assertion shows.
        Assert.False(DBLibUtils.LinSetSignalInitialValue(null, key, LINBaseProtocolVersion.kLINBaseProtocol2x));
        Assert.False(DBLibUtils.LinSetSignalInitialValue(datafield, null, LINBaseProtocolVersion.kLINBaseProtocol2x));
        Assert.False(DBLibUtils.LinSetSignalInitialValue(datafield, LinSignal(frame, "Plain"), LINBaseProtocolVersion.kLINBaseProtocol2x));
        // Serial is 4 bytes wide but has only 3 initial bytes: nothing is written.
        Assert.False(DBLibUtils.LinSetSignalInitialValue(datafield, LinSignal(frame, "Serial"), LINBaseProtocolVersion.kLINBaseProtocol2x));
        Assert.Equal(new byte[] { 0, 3, 2, 1, 0, 0, 0, 0 }, datafield);
      }
    }

    //=========================================================================
    // Job 14: CAN FD lengths
    //=========================================================================
    private static ICANFrame CanFrame(DBLibAccess access, string name)
    {
      return (ICANFrame)DBLibUtils.GetFrame(access.DBLibManager, name);
    }

    [Fact]
    public void CanFdFrameLengthsFollowTheDlcCodes()
    {
      using (DBLibAccess access = new DBLibAccess(1))
      {
        Files.Open(access, "powertrain");

        // IsCANFDMessageAndBRSEnabled returns 3 for an FD frame with bit rate switch, 1 for FD
        // without it, 0 for a classic frame and -1 when the format is unknown, as the tests here
        // show.
        ICANFrame fdStatus = CanFrame(access, "FdStatus");
        Assert.Equal(3, DBLibUtils.IsCANFDMessageAndBRSEnabled(fdStatus));
        // In the CAN FD table codes 9 to 15 stand for 12, 16, 20, 24, 32, 48 and 64 bytes, so 32
        // is the length of code 13.
        Assert.Equal(32, DBLibUtils.ConvertDLCToDataLength(fdStatus));
        // Code 12 covers 21 to 24 bytes, so FdLog's data length is rounded up into that step.
        Assert.Equal(12, DBLibUtils.ConvertDataLengthToDLC(CanFrame(access, "FdLog")));
      }
    }

    [Fact]
    public void ClassicClampsFdRoundsUpAndUnknownFormatKeepsTheDlc()
    {
      using (DBLibAccess access = new DBLibAccess(1))
      {
        Files.Open(access, "powertrain");

        ICANFrame classic = CanFrame(access, "EEC1");
        // EEC1 is a classic frame, and both conversions give 8, the classic maximum.
        Assert.Equal(0, DBLibUtils.IsCANFDMessageAndBRSEnabled(classic));
        Assert.Equal(8, DBLibUtils.ConvertDLCToDataLength(classic));
        Assert.Equal(8, DBLibUtils.ConvertDataLengthToDLC(classic));

        // FD without BRS; DLC 21 is above code 15, and 13 bytes round up to code 10.
        ICANFrame fdLog = CanFrame(access, "FdLog");
        Assert.Equal(1, DBLibUtils.IsCANFDMessageAndBRSEnabled(fdLog));
        // Any DLC above 15 converts to the largest FD length, 64.
        Assert.Equal(64, DBLibUtils.ConvertDLCToDataLength(fdLog));
        Assert.Equal(10, DBLibUtils.ConvertDataLengthToDLC(CanFrame(access, "FdStatus")));

        ICANFrame unknown = CanFrame(access, "TP");
        // With an unknown format neither conversion maps anything; TP's value 12 comes back
        // unchanged both ways.
        Assert.Equal(-1, DBLibUtils.IsCANFDMessageAndBRSEnabled(unknown));
        Assert.Equal(12, DBLibUtils.ConvertDLCToDataLength(unknown));
        Assert.Equal(12, DBLibUtils.ConvertDataLengthToDLC(unknown));
      }
    }

    //=========================================================================
    // Job 15: J1939 identifiers
    //=========================================================================
    [Fact]
    public void J1939IdentifiersAreBuiltAndTakenApart()
    {
      // MakeId puts the priority in bits 26 to 28, the PGN shifted left by 8 and the source in the
      // low byte, and sets bit 31: 0x80000000 + 0x18000000 + 0xFEF100 + 0x00 = 0x98FEF100. For the
      // PDU1 group 0xEF00 the destination 0x21 fills the PS byte, giving 0x98EF2100, while for
      // 0xFEF1 it is left out.
      Assert.Equal(0x98FEF100u, DBLibUtilsJ1939.MakeId(0xFEF1, 0x00, 0x21, 6));
      Assert.Equal(0x98EF2100u, DBLibUtilsJ1939.MakeId(0xEF00, 0x00, 0x21, 6));

      // Taking 0x98EF2133 apart: PF 0xEF is below 0xF0, so the PS byte 0x21 is the destination and
      // is cleared from the PGN, the low byte 0x33 is the source, and bits 26 to 28 hold priority
      // 6.
      Assert.Equal(0xEF00u, DBLibUtilsJ1939.GetPGNFromId(0x98EF2133));
      Assert.Equal(0x33, DBLibUtilsJ1939.GetSourceFromId(0x98EF2133));
      Assert.Equal(0x21, DBLibUtilsJ1939.GetDestinationFromId(0x98EF2133));
      Assert.Equal(6, DBLibUtilsJ1939.GetPriorityFromId(0x98EF2133));
    }

    [Fact]
    public void GlobalGroupsCarryNoDestinationAndDataPagesAreKept()
    {
      // A group is global when its PF byte is 0xF0 or more: 0xFE qualifies, 0xEF does not;
      // IsIdGlobal applies the same test to the PF byte inside an identifier.
      Assert.True(DBLibUtilsJ1939.IsPGNGlobal(0xFEF1));
      Assert.False(DBLibUtilsJ1939.IsPGNGlobal(0xEF00));
      Assert.True(DBLibUtilsJ1939.IsIdGlobal(0x98FEF100));
      Assert.False(DBLibUtilsJ1939.IsIdGlobal(0x98EF2100));
      Assert.Equal(0xFEF1u, DBLibUtilsJ1939.GetPGNFromId(0x98FEF121));
      // For a global group the PS byte belongs to the PGN, so no destination is read and
      // AddrGlobal comes back.
      Assert.Equal(DBLibUtilsJ1939.AddrGlobal, DBLibUtilsJ1939.GetDestinationFromId(0x98FEF121));

      // The data page bits, from the PGN or from edp and dp.
      Assert.Equal(0x99EF2100u, DBLibUtilsJ1939.MakeId(0x1EF00, 0x00, 0x21, 6));
      // Bit 16 of the PGN 0x1EF00 becomes bit 24 of the identifier and is read back into the PGN;
      // 0x99EF2100 differs from 0x98EF2100 only there.
      Assert.Equal(0x1EF00u, DBLibUtilsJ1939.GetPGNFromId(0x99EF2100));
      // The two extra arguments, both 1, set bits 25 and 24; with priority 3 the top byte is 0x80
      // + 0x0C + 0x02 + 0x01 = 0x8F, and GetPGNFromId returns both page bits as 0x30000 above
      // 0xFEF1.
      Assert.Equal(0x8FFEF110u, DBLibUtilsJ1939.MakeId(0xFEF1, 0x10, 0x21, 3, 1, 1));
      Assert.Equal(0x3FEF1u, DBLibUtilsJ1939.GetPGNFromId(0x8FFEF110));
    }

    //=========================================================================
    // Job 16: J1939 format of a network
    //=========================================================================
    [Fact]
    public void ProtocolTypeMakesANetworkNewJ1939()
    {
      using (DBLibAccess access = new DBLibAccess(1))
      {
        Files.Open(access, "powertrain");
        IDBNetwork network = access.DBLibManager.GetNetwork("powertrain");

        // Powertrain is recognized as new-format J1939, and IsJ1939 reports true for that format.
        Assert.Equal(DBLibUtilsJ1939.J1939Formats.NewJ1939, DBLibUtilsJ1939.GetJ1939Format(network));
        Assert.True(network.IsJ1939());
      }
    }

    [Fact]
    public void OldFormatComesFirstAndOtherNetworksAreNoJ1939()
    {
      using (DBLibAccess access = new DBLibAccess(1))
      {
        Files.Open(access, "gateway");
        Files.Open(access, "autosar");
        Files.Open(access, "body");
        DBLibManager manager = access.DBLibManager;

        // The gateway has both J1939PGN and ProtocolType.
        Assert.Equal(DBLibUtilsJ1939.J1939Formats.OldJ1939, DBLibUtilsJ1939.GetJ1939Format(manager.GetNetwork("gateway")));
        // Autosar gives NoJ1939, and body, a LIN network, reports false from IsJ1939.
        Assert.Equal(DBLibUtilsJ1939.J1939Formats.NoJ1939, DBLibUtilsJ1939.GetJ1939Format(manager.GetNetwork("autosar")));
        Assert.False(manager.GetNetwork("body").IsJ1939());
      }
    }

    //=========================================================================
    // Job 17: PDU-based network
    //=========================================================================
    [Fact]
    public void PduNetworksAreAfdxWithPdusFlexRayByFlagAndNewAutosar()
    {
      using (DBLibAccess access = new DBLibAccess(1))
      {
        foreach (string name in new[] { "cabin", "chassis", "autosar", "powertrain" })
        {
          Files.Open(access, name);
        }
        DBLibManager manager = access.DBLibManager;

        // Cabin and autosar count as PDU networks, powertrain does not, and a null network gives
        // false rather than throwing.
        Assert.True(manager.GetNetwork("cabin").IsPDUNetwork());
        Assert.True(manager.GetNetwork("autosar").IsPDUNetwork());
        Assert.False(manager.GetNetwork("powertrain").IsPDUNetwork());
        Assert.False(DBLibUtilsPDUStreaming.IsPDUNetwork(null));

        IDBNetwork chassis = manager.GetNetwork("chassis");
        // The FlexRay cluster counts as PDU-based only while the static flag is on; the finally
        // block turns it off again so later tests see the default even if the assertion fails.
        Assert.False(chassis.IsPDUNetwork());
        DBLibUtilsPDUStreaming.PduStreamingForFlexRayActive = true;
        try
        {
          Assert.True(chassis.IsPDUNetwork());
        }
        finally
        {
          DBLibUtilsPDUStreaming.PduStreamingForFlexRayActive = false;
        }
      }
    }

    //=========================================================================
    // Job 18: setup network names
    //=========================================================================
    private static readonly ApplicationChannel None = new ApplicationChannel(0, BusType.BUS_TYPE_NONE);

    [Fact]
    public void SetupNamesMapBothWaysUntilRemoved()
    {
      // Each call stores a channel and name pair that can be read in both directions.
      SimSetupNetworkNames names = new SimSetupNetworkNames();
      names.SetSimSetupNetworkName(Files.CAN(1), "powertrain");
      names.SetSimSetupNetworkName(Files.CAN(2), "gateway");
      Assert.Equal("powertrain", names.GetSimSetupNetworkName(Files.CAN(1)));
      Assert.Equal(Files.CAN(2), names.GetApplicationChannel("gateway"));

      // A pair can be removed from either side, and a lookup that misses returns the empty string
      // for a name or channel 0 of BUS_TYPE_NONE for a channel.
      names.RemoveNetworkName("powertrain");
      names.RemoveChannel(Files.CAN(2));
      Assert.Equal("", names.GetSimSetupNetworkName(Files.CAN(1)));
      Assert.Equal(None, names.GetApplicationChannel("gateway"));

      names.SetSimSetupNetworkName(Files.CAN(1), "powertrain");
      // Clear drops every pair, so the name set just before no longer resolves.
      names.Clear();
      Assert.Equal(None, names.GetApplicationChannel("powertrain"));
    }

    [Fact]
    public void RenamingAChannelOrMovingANameDropsTheOldPair()
    {
      SimSetupNetworkNames names = new SimSetupNetworkNames();
      names.SetSimSetupNetworkName(Files.CAN(1), "old");
      // Giving CAN 1 a new name replaces its old pair, so "old" no longer resolves to a channel.
      names.SetSimSetupNetworkName(Files.CAN(1), "powertrain");
      Assert.Equal(None, names.GetApplicationChannel("old"));

      // Assigning an existing name to another channel moves it there, leaving CAN 1 without a
      // name.
      names.SetSimSetupNetworkName(Files.CAN(2), "powertrain");
      Assert.Equal("", names.GetSimSetupNetworkName(Files.CAN(1)));
      Assert.Equal(Files.CAN(2), names.GetApplicationChannel("powertrain"));
    }
  }
}
