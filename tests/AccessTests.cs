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
      Assert.Contains("actual version is 1.5.20", e.Message);

      DBLibAccess access = new DBLibAccess(true, 20);
      Assert.NotNull(access.DBLibManager);
      access.Dispose();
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
        IDBNetwork network = access.DBLibManager.GetNetwork("powertrain");
        Assert.Equal("PT", network.Name);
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
        Assert.Equal("Couldn't open database: Unknown error", e.Message);
        Assert.Empty(access.DBLibManager.Databases);
        Assert.Null(access.DBLibManager.GetNetwork("powertrain"));
        // The next reload fails on the same file again, and only as a DatabaseException.
        Assert.Throws<DatabaseException>(() => access.ReopenAllDatabases());
      }
    }
  }
}
