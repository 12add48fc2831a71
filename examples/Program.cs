/*
 * Opens database files on application channels the way a host would, then prints what the library
 * reports for each channel. Each argument is split into a channel and a path, which are kept at
 * the same index in two lists. All files are opened through one DBLibAccess, and the change is
 * announced once. Then every channel's networks are printed frame by frame. Main returns 2 for a
 * malformed argument, 1 when a DatabaseException escapes, and 0 otherwise.
 */
namespace DatabaseUtils.Example
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Text.RegularExpressions;
  using Vector.CANalyzer;
  using Vector.CANalyzer.Database;
  using Vector.CANalyzer.DatabaseUtils;
  using Vector.COMdbLib;

  /////////////////////////////////////////////////////////////////////////////
  /// <summary>
  ///   Plays the host's part: opens database files on application channels, as
  ///   the measurement program does, and prints what the library finds on each
  ///   channel. Arguments: <BUS><channel>=<file>, BUS one of CAN, LIN, FLEXRAY.
  /// </summary>
  /////////////////////////////////////////////////////////////////////////////
  public static class Program
  {
    public static int Main(string[] args)
    {
      // channels and files stay index-aligned: files[i] is opened on channels[i] in the loop
      // below.
      List<ApplicationChannel> channels = new List<ApplicationChannel>();
      List<string> files = new List<string>();
      foreach (string arg in args)
      {
        // The pattern is anchored and case-sensitive. "CAN1=pt.xml" gives the groups CAN, 1 and
        // pt.xml, while "can1=pt.xml" and "CAN=pt.xml" are both rejected.
        Match match = Regex.Match(arg, "^(CAN|LIN|FLEXRAY)([0-9]+)=(.+)$");
        if (!match.Success)
        {
          Console.Error.WriteLine("Not <BUS><channel>=<file> with BUS one of CAN, LIN, FLEXRAY: " + arg);
          return 2;
        }
        // The pattern admits only three bus names, so adding the prefix always names a member of
        // BusType; for example, LIN gives BUS_TYPE_LIN.
        BusType busType = (BusType)Enum.Parse(typeof(BusType), "BUS_TYPE_" + match.Groups[1].Value);
        channels.Add(new ApplicationChannel(uint.Parse(match.Groups[2].Value), busType));
        files.Add(match.Groups[3].Value);
      }

      try
      {
        // The argument is the version floor that AccessTests checks against the library's micro
        // version.
        using (DBLibAccess access = new DBLibAccess(1))
        {
          for (int i = 0; i < files.Count; ++i)
          {
            // Each database is named after its file without the extension, so "dir/pt.xml" is
            // opened as "pt", and only on its own channel.
            access.OpenDatabase(files[i], Path.GetFileNameWithoutExtension(files[i]), new List<ApplicationChannel> { channels[i] });
          }
          // Raised once, after every file is open, rather than once per file.
          access.FireDatabaseChanged();

          foreach (ApplicationChannel channel in channels)
          {
            Console.WriteLine("{0} {1}:", channel.BusType, channel.ChannelNumber);
            // A channel given in two arguments appears twice in channels and is printed twice.
            foreach (IDBNetwork network in access.DBLibManager.GetAllNetworksForAppChannel(channel))
            {
              PrintNetwork(access.DBLibManager, network);
            }
          }
          access.CloseAllDatabases();
        }
      }
      catch (DatabaseException e)
      {
        // Only DatabaseException becomes exit code 1; any other exception leaves Main.
        Console.Error.WriteLine(e.Message);
        return 1;
      }
      return 0;
    }

    private static void PrintNetwork(DBLibManager manager, IDBNetwork network)
    {
      DBLibUtilsJ1939.J1939Formats j1939 = DBLibUtilsJ1939.GetJ1939Format(network);
      Console.WriteLine("  {0} ({1}), J1939: {2}", manager.GetNetworkName(network), Kind(network), j1939);

      foreach (IFrameOrPDU frame in network.FrameOrPDUs)
      {
        string line = string.Format("    {0} ID 0x{1:X}", frame.Name, frame.ID);
        // PGN, source and priority are split out of the ID only for networks that have a J1939
        // format. X2 pads the source to two hex digits, so 5 prints as 05.
        if (j1939 != DBLibUtilsJ1939.J1939Formats.NoJ1939)
        {
          line += string.Format(", PGN 0x{0:X}, source 0x{1:X2}, priority {2}", DBLibUtilsJ1939.GetPGNFromId(frame.ID),
            DBLibUtilsJ1939.GetSourceFromId(frame.ID), DBLibUtilsJ1939.GetPriorityFromId(frame.ID));
        }
        // Only CAN frames carry a DLC, which DBLibUtils turns into a count of data bytes.
        ICANFrame canFrame = frame as ICANFrame;
        if (canFrame != null)
        {
          line += string.Format(", {0} data bytes", DBLibUtils.ConvertDLCToDataLength(canFrame));
        }
        Console.WriteLine(line);
      }
    }

    private static string Kind(IDBNetwork network)
    {
      // The first interface that matches decides the label; a network that implements none of
      // these prints as "network".
      if (network is ICANBus) return "CAN bus";
      if (network is ILINBus) return "LIN bus";
      if (network is IFlexRayCluster) return "FlexRay cluster";
      if (network is IC2XBus) return "C2X bus";
      if (network is IAFDXBus) return "AFDX bus";
      return "network";
    }
  }
}
