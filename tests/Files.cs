namespace Vector.CANalyzer.DatabaseUtils.Tests
{
  using System.Collections.Generic;
  using System.IO;

  /// <summary>
  /// The small database files under Data/, opened as the host opens them.
  /// </summary>
  internal static class Files
  {
    public static string PathOf(string fileName)
    {
      return Path.Combine(System.AppContext.BaseDirectory, "Data", fileName);
    }

    /// <summary>
    /// Opens Data/name.xml under the network name "name" on the given application channels.
    /// </summary>
    public static void Open(DBLibAccess access, string name, params ApplicationChannel[] channels)
    {
      access.OpenDatabase(PathOf(name + ".xml"), name, new List<ApplicationChannel>(channels));
    }

    public static ApplicationChannel CAN(uint channel)
    {
      return new ApplicationChannel(channel, BusType.BUS_TYPE_CAN);
    }
  }
}
