/*
 * Exercises DBLibAccess and DBLibManager with xUnit against the library that reads the XML form,
 * with one section per job. Most tests create an access with a version floor inside a using block
 * and open named files through the Files helper, some of them on application channels. They then
 * check the file list, the networks the managers return, and the order and arguments of the
 * closing and changed events. They also check that disposed objects throw ObjectDisposedException.
 * A second DBLibManager built on the same access opens its own copies of the networks, and
 * RecordingHost plays the host in order to watch manager registration.
 */
namespace Vector.CANalyzer.DatabaseUtils.Tests
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using Vector.CANalyzer.Database;
  using Vector.COMdbLib;
  using Xunit;

  public class AccessTests
  {
    //=========================================================================
    // Job 1: start database access
    //=========================================================================
    [Fact]
    public void StartChecksTheVersionFloorAndDisposeEndsTheAccess()
    {
      // The stand-in's micro version is 20: a floor of 20 passes, 21 does not.
      DatabaseException e = Assert.Throws<DatabaseException>(() => new DBLibAccess(21));
      // The reported actual version 1.5.20 is built from the library's minor 5 and micro 20.
      Assert.Contains("actual version is 1.5.20", e.Message);

      DBLibAccess access = new DBLibAccess(true, 20);
      Assert.NotNull(access.DBLibManager);
      access.Dispose();
      // After Dispose, the manager property, opening a file and closing all databases each throw
      // ObjectDisposedException.
      Assert.Throws<ObjectDisposedException>(() => access.DBLibManager);
      Assert.Throws<ObjectDisposedException>(() => Files.Open(access, "powertrain"));
      Assert.Throws<ObjectDisposedException>(() => access.CloseAllDatabases());
    }

    //=========================================================================
    // Job 2: open database files into the setup
    //=========================================================================
    [Fact]
    public void OpenedFileIsListedWithItsChannelsAndItsNetworkIsReachable()
    {
      using (DBLibAccess access = new DBLibAccess(1))
      {
        Files.Open(access, "powertrain", Files.CAN(1));

        IDatabaseFile file = Assert.Single(access.GetDatabaseFiles());
        Assert.Equal("powertrain", file.Name);
        Assert.Equal(new[] { Files.CAN(1) }, file.GetApplicationChannels());
        // The network is looked up by the name given when the file was opened, while its own Name,
        // "PT", comes from the file's contents.
        IDBNetwork network = access.DBLibManager.GetNetwork("powertrain");
        Assert.Equal("PT", network.Name);
        // The network list hands out the same object that GetNetwork returns, not a copy.
        Assert.Same(network, Assert.Single(access.DBLibManager.Networks));
      }
    }

    [Fact]
    public void FileThatCannotBeOpenedThrowsAndClosesThisReloadsOpens()
    {
      using (DBLibAccess access = new DBLibAccess(1))
      {
        Files.Open(access, "powertrain", Files.CAN(1));

        DatabaseException e = Assert.Throws<DatabaseException>(() => Files.Open(access, "missing"));
        // A failed open throws with this generic message. It also leaves no database open: the two
        // asserts below show that powertrain, opened earlier, is gone as well.
        Assert.Equal("Couldn't open database: Unknown error", e.Message);
        Assert.Empty(access.DBLibManager.Databases);
        Assert.Null(access.DBLibManager.GetNetwork("powertrain"));
        // The next reload fails on the same file again, and only as a DatabaseException.
        Assert.Throws<DatabaseException>(() => access.ReopenAllDatabases());
      }
    }
    //=========================================================================
    // Job 3: close one database
    //=========================================================================
    [Fact]
    public void CloseDatabaseAnnouncesTheNameWhileTheFileIsStillListed()
    {
      using (DBLibAccess access = new DBLibAccess(1))
      {
        Files.Open(access, "powertrain", Files.CAN(1));
        Files.Open(access, "gateway", Files.CAN(2));
        List<string> closing = new List<string>();
        // The handler records the name together with the file count at the moment of the event.
        // "powertrain of 2" therefore shows that the event is raised before the file leaves the
        // list.
        access.DatabaseClosing += name => closing.Add(name + " of " + access.GetDatabaseFiles().Count);

        IDBNetwork network = access.DBLibManager.GetNetwork("powertrain");
        access.CloseDatabase(network);
        Assert.Equal(new[] { "powertrain of 2" }, closing);
        Assert.Equal("gateway", Assert.Single(access.GetDatabaseFiles()).Name);
        Assert.Equal("Gateway", Assert.Single(access.DBLibManager.Networks).Name);

        // The network is no longer known, so closing it again does nothing.
        access.CloseDatabase(network);
        // Still only one event and one file, so the second close changed nothing.
        Assert.Single(closing);
        Assert.Single(access.GetDatabaseFiles());
      }
    }

    //=========================================================================
    // Job 4: close all databases
    //=========================================================================
    [Fact]
    public void CloseAllDatabasesAnnouncesNullAndEveryManagerDropsItsNetworks()
    {
      using (DBLibAccess access = new DBLibAccess(1))
      {
        Files.Open(access, "powertrain", Files.CAN(1));
        Files.Open(access, "gateway", Files.CAN(2));
        // A second manager on the same access, used to check that CloseAllDatabases empties it as
        // well.
        DBLibManager own = new DBLibManager(access);
        string closing = "none";
        // closing starts as "none" so that a handler setting it to null can be told apart from no
        // event at all.
        access.DatabaseClosing += name => closing = name;

        access.CloseAllDatabases();
        Assert.Null(closing);
        Assert.Empty(access.GetDatabaseFiles());
        Assert.Empty(access.DBLibManager.Networks);
        Assert.Null(access.DBLibManager.GetNetwork("powertrain"));
        Assert.Empty(own.Networks);
        // The own manager is disposed explicitly, because the using block disposes only the
        // access.
        own.Dispose();
      }
    }

    //=========================================================================
    // Job 5: reopen and announce a change
    //=========================================================================
    [Fact]
    public void ReopenBuildsTheNetworksAnewAndPriorRunsBeforeChanged()
    {
      using (DBLibAccess access = new DBLibAccess(1))
      {
        Files.Open(access, "powertrain", Files.CAN(1));
        IDBNetwork before = access.DBLibManager.GetNetwork("powertrain");
        List<string> events = new List<string>();
        // Changed is subscribed before Prior, yet the expected order is Prior then Changed. The
        // order therefore comes from the access, not from the order of subscription.
        access.DatabaseChanged += () => events.Add("Changed");
        access.DatabaseChangedPrior += () => events.Add("Prior");

        access.ReopenAllDatabases();
        IDBNetwork after = access.DBLibManager.GetNetwork("powertrain");
        // Reopening builds new network objects, so a reference held from before the reload is not
        // the current one.
        Assert.NotSame(before, after);
        Assert.Equal("PT", after.Name);

        access.FireDatabaseChanged();
        Assert.Equal(new[] { "Prior", "Changed" }, events);
      }
    }

    //=========================================================================
    // Job 6: another component's own manager
    //=========================================================================
    [Fact]
    public void OwnManagerOpensEveryFileItselfAndFollowsUntilRemoved()
    {
      using (DBLibAccess access = new DBLibAccess(1))
      {
        Files.Open(access, "powertrain", Files.CAN(1));
        DBLibManager own = new DBLibManager(access);
        IDBNetwork mine = own.GetNetwork("powertrain");
        Assert.Equal("PT", mine.Name);
        // The own manager opens every file itself, so its network is a different object from the
        // access manager's.
        Assert.NotSame(access.DBLibManager.GetNetwork("powertrain"), mine);

        Files.Open(access, "gateway", Files.CAN(2));
        Assert.Equal("Gateway", own.GetNetwork("gateway").Name);
        access.CloseDatabase(access.DBLibManager.GetNetwork("gateway"));
        // Closing on the access also removes the file from a manager that is still registered.
        Assert.Null(own.GetNetwork("gateway"));

        access.RemoveDBLibManager(own);
        Files.Open(access, "body");
        // Once removed, the manager no longer receives files opened later, while the access's own
        // manager does.
        Assert.Null(own.GetNetwork("body"));
        Assert.NotNull(access.DBLibManager.GetNetwork("body"));

        own.Dispose();
        Assert.Throws<ObjectDisposedException>(() => own.GetNetwork("powertrain"));

        // A manager whose opening fails takes itself off its host again.
        Assert.Throws<DatabaseException>(() => Files.Open(access, "missing"));
        // The recording host hands the new manager the access's file list as it stands after the
        // failed open. The constructor is expected to throw while opening from that list.
        RecordingHost host = new RecordingHost { Files = access.GetDatabaseFiles() };
        Assert.Throws<DatabaseException>(() => new DBLibManager(host));
        Assert.Empty(host.Managers);
      }
    }

    /// <summary>
    /// A host that hands on a given file list and records which managers are registered with it.
    /// </summary>
    private sealed class RecordingHost : Vector.CANalyzer.Database.IDatabase
    {
      /// <summary>
      /// Set by the test and returned unchanged by GetDatabaseFiles.
      /// </summary>
      public IList<IDatabaseFile> Files;
      public readonly List<IDBLibManager> Managers = new List<IDBLibManager>();
      /// <summary>
      /// The three events accept and drop handlers, so a manager's subscriptions have no effect on
      /// this host.
      /// </summary>
      public event DatabaseChangedEventHandler DatabaseChanged { add { } remove { } }
      public event DatabaseChangedEventHandler DatabaseChangedPrior { add { } remove { } }
      public event DatabaseClosingEventHandler DatabaseClosing { add { } remove { } }
      public IList<IDatabaseFile> GetDatabaseFiles() { return Files; }
      public void AddDBLibManager(IDBLibManager manager) { Managers.Add(manager); }
      public void RemoveDBLibManager(IDBLibManager manager) { Managers.Remove(manager); }
    }

    //=========================================================================
    // Job 7: read the loaded model
    //=========================================================================
    [Fact]
    public void ModelListsWhatTheFilesHoldAndLazyListsThrowAfterDispose()
    {
      // There is no using block here, because the access is disposed partway through and the
      // manager is used afterwards.
      DBLibAccess access = new DBLibAccess(1);
      Files.Open(access, "powertrain");
      Files.Open(access, "v2x");
      DBLibManager manager = access.DBLibManager;

      // Networks follow the order in which the files were opened: powertrain first, then v2x.
      Assert.Equal(new[] { "PT", "V2X" }, manager.Networks.Select(network => network.Name));
      Assert.Equal(2, manager.Databases.Count());
      Assert.Equal(new[] { "Engine", "Roadside", "Car" }, manager.Nodes.Select(node => node.Name));
      // Frames are flattened network by network, in the same order as the files were opened.
      Assert.Equal(new[] { "EEC1", "FdStatus", "FdLog", "TP", "CAM" }, manager.FrameOrPDUs.Select(frame => frame.Name));
      Assert.Equal("EngineRunning", Assert.Single(manager.EnvVars).Name);
      Assert.Equal("ProtocolType", Assert.Single(manager.AttributeDefinitions).Name);

      access.Dispose();
      // Reading Nodes after Dispose does not throw; only enumerating the result does. Networks, by
      // contrast, throws as soon as it is read.
      IEnumerable<INode> nodes = manager.Nodes;
      Assert.Throws<ObjectDisposedException>(() => nodes.ToList());
      Assert.Throws<ObjectDisposedException>(() => manager.FrameOrPDUs.ToList());
      Assert.Throws<ObjectDisposedException>(() => manager.AttributeDefinitions.ToList());
      Assert.Throws<ObjectDisposedException>(() => manager.Networks);
    }
  }
}
