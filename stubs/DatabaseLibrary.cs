// Stand-in for the host's database library. It opens database files in a plain XML form, one
// network a file (see the README), and builds new objects on every open, so that two managers
// never share a network.
namespace Vector.COMdbLib
{
  using System;
  using System.Collections.Generic;
  using System.Globalization;
  using System.IO;
  using System.Linq;
  using System.Xml.Linq;

  public static class COMdbLibModule
  {
    public static IDBManager CreateDBManager()
    {
      return new DBManager();
    }

    public static IDBManager CreateDBManagerEx(bool isMaster)
    {
      return new DBManager();
    }
  }

  //===========================================================================
  // Manager and sets
  //===========================================================================
  internal sealed class DBManager : IDBManager
  {
    public const uint kMinor = 5, kMicro = 20, kBuild = 0;

    public long Configuration { get { return m_Configuration; } }

    public void SetConfiguration(long configuration)
    {
      m_Configuration = configuration;
    }

    /// <summary>
    /// This stub always reports the fixed numbers 5, 20 and 0, whereas the host's library reports
    /// its own version. The floors of 20 and 21 in AccessTests depend on the micro value being 20.
    /// </summary>
    public void GetVersionInfo(ref uint minor, ref uint micro, ref uint build, ref string info)
    {
      minor = kMinor;
      micro = kMicro;
      build = kBuild;
      info = string.Format("1.{0}.{1}.{2} (stand-in)", kMinor, kMicro, kBuild);
    }

    public void Delete()
    {
      m_Databases.Clear();
    }

    public OpenDatabaseResult OpenDatabase(string openingInfo, ref IDatabase database)
    {
      if (!File.Exists(openingInfo))
      {
        database = null;
        return OpenDatabaseResult.OpenDatabase_FileNotFound;
      }

      Database db = new Database();
      database = db;
      try
      {
        db.Read(openingInfo);
      }
      catch (Exception e)
      {
        db.OpenInfoString = openingInfo + ": " + e.Message;
        return OpenDatabaseResult.OpenDatabase_FormatError;
      }

      m_Databases.Add(db);
      return OpenDatabaseResult.OpenDatabase_Success;
    }

    public void CloseDatabase(IDatabase database)
    {
      m_Databases.Remove(database);
    }

    public IDBNetworkSet DBNetworks
    {
      get
      {
        NetworkSet networks = new NetworkSet();
        networks.AddRange(m_Databases.Select(db => db.DBNetwork));
        return networks;
      }
    }

    public IDatabaseSet Databases { get { return m_Databases; } }

    public IEnvVarSet EnvVars
    {
      get
      {
        EnvVarSet envVars = new EnvVarSet();
        envVars.AddRange(m_Databases.SelectMany(db => ((Database)db).EnvVars));
        return envVars;
      }
    }

    private long m_Configuration;
    private readonly DatabaseSet m_Databases = new DatabaseSet();
  }

  internal sealed class DatabaseSet : List<IDatabase>, IDatabaseSet { }
  internal sealed class NetworkSet : List<IDBNetwork>, IDBNetworkSet { }
  internal sealed class EnvVarSet : List<IEnvVar>, IEnvVarSet { }
  internal sealed class PDUSet : List<IFrameOrPDU>, IPDUSet { }

  internal sealed class FrameSet : List<IFrameOrPDU>, IFrameOrPDUSet
  {
    public IFrameOrPDU GetFrameOrPDUByName(string name)
    {
      return Find(frame => frame.Name == name);
    }

    public IFrameOrPDU GetFrameOrPDUByID(uint id)
    {
      return Find(frame => frame.ID == id);
    }
  }

  //===========================================================================
  // Databases and networks
  //===========================================================================
  internal sealed class Database : IDatabase, IFormatVersion
  {
    public void Read(string path)
    {
      XElement root = XDocument.Load(path).Root;
      if (root.Name != "Database")
      {
        throw new FormatException("the root element is not <Database>");
      }
      XElement network = root.Element("Network");
      if (network == null)
      {
        throw new FormatException("<Database> holds no <Network>");
      }

      m_FileType = Xml.Enum(root, "FileType", DatabaseFileType.kDBTypeUnknown);
      if (root.Attribute("FormatVersion") != null)
      {
        m_FormatVersion = Xml.Enum(root, "FormatVersion", FormatVersionType.kFormat1_0);
      }
      m_SupportsPDUModel = (bool?)root.Attribute("SupportsPDUModel") ?? false;

      switch ((string)network.Attribute("Type"))
      {
        case "CAN": m_Network = new CANBus(); break;
        case "LIN": m_Network = new LINBus(Xml.Enum(network, "BaseProtocolVersion", LINBaseProtocolVersion.kLINBaseProtocol2x)); break;
        case "FlexRay": m_Network = new FlexRayCluster(); break;
        case "C2X": m_Network = new C2XBus(); break;
        case "AFDX": m_Network = new AFDXBus(); break;
        default: throw new FormatException("unknown network type '" + (string)network.Attribute("Type") + "'");
      }
      m_Network.Read(this, network);
      m_EnvVars = network.Elements("EnvVar").Select(e => (IEnvVar)new EnvVar(Xml.Name(e))).ToList();
      OpenInfoString = path;
    }

    public string OpenInfoString { get; set; }
    public IDBNetwork DBNetwork { get { return m_Network; } }
    public bool SupportsPDUModel { get { return m_SupportsPDUModel; } }
    public DatabaseFileType FileType { get { return m_FileType; } }
    public IFormatVersion FormatVersion { get { return m_FormatVersion.HasValue ? this : null; } }
    public FormatVersionType VersionType { get { return m_FormatVersion.Value; } }
    public IList<IEnvVar> EnvVars { get { return m_EnvVars; } }

    private Network m_Network;
    private bool m_SupportsPDUModel;
    private DatabaseFileType m_FileType;
    private FormatVersionType? m_FormatVersion;
    private IList<IEnvVar> m_EnvVars = new List<IEnvVar>();
  }

  internal class Network : IDBNetwork
  {
    public void Read(Database database, XElement element)
    {
      m_Database = database;
      m_Name = Xml.Name(element);
      m_Attributes = new AttributeAccess(element);
      foreach (XElement node in element.Elements("Node"))
      {
        m_Nodes.Add(new Node(this, Xml.Name(node)));
      }
      foreach (XElement frame in element.Elements("Frame"))
      {
        m_Frames.Add(ReadFrame(frame));
      }
      foreach (XElement pdu in element.Elements("PDU"))
      {
        Frame frame = new Frame();
        frame.Read(this, pdu);
        m_PDUs.Add(frame);
      }
    }

    /// <summary>
    /// Reads a frame of this network's kind, also for a frame nested in a signal.
    /// </summary>
    public Frame ReadFrame(XElement element)
    {
      Frame frame = CreateFrame();
      frame.Read(this, element);
      return frame;
    }

    protected virtual Frame CreateFrame()
    {
      return new Frame();
    }

    public string Name { get { return m_Name; } }
    public IEnumerable<INode> Nodes { get { return m_Nodes; } }
    public IFrameOrPDUSet FrameOrPDUs { get { return m_Frames; } }
    public IAttributeAccess Attributes { get { return m_Attributes; } }
    public IDatabase Database { get { return m_Database; } }

    protected List<Node> m_Nodes = new List<Node>();
    protected PDUSet m_PDUs = new PDUSet();
    private FrameSet m_Frames = new FrameSet();
    private string m_Name;
    private Database m_Database;
    private AttributeAccess m_Attributes;
  }

  internal sealed class CANBus : Network, ICANBus
  {
    protected override Frame CreateFrame()
    {
      return new CANFrame();
    }
  }

  internal sealed class LINBus : Network, ILINBus
  {
    public LINBus(LINBaseProtocolVersion version)
    {
      m_Version = version;
    }

    public LINBaseProtocolVersion BaseProtocolVersion { get { return m_Version; } }

    private readonly LINBaseProtocolVersion m_Version;
  }

  internal sealed class FlexRayCluster : Network, IFlexRayCluster { }

  internal sealed class C2XBus : Network, IC2XBus
  {
    protected override Frame CreateFrame()
    {
      return new C2XFrame();
    }

    public IEnumerable<IC2XNode> C2XNodes { get { return m_Nodes; } }
  }

  internal sealed class AFDXBus : Network, IAFDXBus
  {
    public IPDUSet PDUs { get { return m_PDUs; } }
  }

  internal sealed class Node : IC2XNode
  {
    public Node(Network network, string name)
    {
      m_Network = network;
      m_Name = name;
    }

    public string Name { get { return m_Name; } }

    /// <summary>
    /// The network's frames whose transmitter is this node.
    /// </summary>
    public IEnumerable<IC2XFrame> TxC2XFrames
    {
      get { return m_Network.FrameOrPDUs.OfType<C2XFrame>().Where(frame => frame.Transmitter == m_Name); }
    }

    private readonly Network m_Network;
    private readonly string m_Name;
  }

  internal sealed class EnvVar : IEnvVar
  {
    public EnvVar(string name) { m_Name = name; }
    public string Name { get { return m_Name; } }
    private readonly string m_Name;
  }

  //===========================================================================
  // Attributes
  //===========================================================================
  internal sealed class AttributeDefinition : IAttributeDefinition
  {
    public AttributeDefinition(string name) { m_Name = name; }
    public string Name { get { return m_Name; } }
    private readonly string m_Name;
  }

  internal sealed class AttributeAccess : IAttributeAccess
  {
    public AttributeAccess(XElement element)
    {
      foreach (XElement attribute in element.Elements("Attribute"))
      {
        m_Values[Xml.Name(attribute)] = (string)attribute.Attribute("Value") ?? "";
      }
      m_Definitions = element.Elements("AttributeDefinition")
        .Select(definition => (IAttributeDefinition)new AttributeDefinition(Xml.Name(definition))).ToList();
    }

    public AttributeResult GetNumberValue(string name, ref double value)
    {
      string text;
      if (!m_Values.TryGetValue(name, out text))
      {
        return AttributeResult.ATTR_NOT_FOUND;
      }

      double number;
      if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
      {
        return AttributeResult.ATTR_WRONG_TYPE;
      }
      value = number;
      return AttributeResult.ATTR_SUCCESS;
    }

    public AttributeResult GetStringValue(string name, ref string value)
    {
      string text;
      if (!m_Values.TryGetValue(name, out text))
      {
        return AttributeResult.ATTR_NOT_FOUND;
      }
      value = text;
      return AttributeResult.ATTR_SUCCESS;
    }

    public bool AttributeExists(string name)
    {
      return m_Values.ContainsKey(name);
    }

    public IEnumerable<IAttributeDefinition> AllAttributeDefinitions { get { return m_Definitions; } }

    private readonly Dictionary<string, string> m_Values = new Dictionary<string, string>();
    private readonly List<IAttributeDefinition> m_Definitions;
  }

  //===========================================================================
  // Frames and signals
  //===========================================================================
  internal class Frame : IFrameOrPDU
  {
    public void Read(Network network, XElement element)
    {
      m_Network = network;
      m_Name = Xml.Name(element);
      m_ID = Xml.UInt(element, "ID");
      m_DLC = (int)Xml.UInt(element, "DLC");
      m_Transmitter = (string)element.Attribute("Transmitter");
      m_Attributes = new AttributeAccess(element);
      m_Signals = element.Elements("Signal").Select(signal => (IMappedSignal)new MappedSignal(network, this, signal)).ToList();
    }

    public string Name { get { return m_Name; } }
    public uint ID { get { return m_ID; } }
    public IAttributeAccess Attributes { get { return m_Attributes; } }
    public IDBNetwork DBNetwork { get { return m_Network; } }
    public IEnumerable<IMappedSignal> MappedSignals { get { return m_Signals; } }
    public string Transmitter { get { return m_Transmitter; } }

    protected int m_DLC;
    private string m_Name;
    private uint m_ID;
    private string m_Transmitter;
    private Network m_Network;
    private AttributeAccess m_Attributes;
    private List<IMappedSignal> m_Signals;
  }

  internal sealed class CANFrame : Frame, ICANFrame
  {
    public int DLC { get { return m_DLC; } }
  }

  internal sealed class C2XFrame : Frame, IC2XFrame { }

  /// <summary>
  /// A signal as its frame holds it: where it starts, and how its raw value is written.
  /// </summary>
  internal sealed class MappedSignal : IMappedSignal, ISignalRuntimeValue
  {
    public MappedSignal(Network network, Frame frame, XElement element)
    {
      m_Frame = frame;
      m_StartBit = Xml.UInt(element, "StartBit");
      m_Signal = new Signal(network, element);
    }

    public ISignal Signal { get { return m_Signal; } }
    public IFrameOrPDU FrameOrPDU { get { return m_Frame; } }
    public ISignalRuntimeValue SignalRuntimeValue { get { return this; } }

    /// <summary>
    /// Writes the value's low Bitcount bits little-endian from StartBit on: datafield bit n is bit
    /// n%8 of byte n/8.
    /// </summary>
    public void SetRawValueUInt32(byte[] datafield, uint value)
    {
      for (int i = 0; i < m_Signal.Bitcount; ++i)
      {
        long bit = m_StartBit + i;
        int mask = 1 << (int)(bit % 8);
        if (i < 32 && ((value >> i) & 1) != 0)
        {
          datafield[bit / 8] |= (byte)mask;
        }
        else
        {
          datafield[bit / 8] &= (byte)~mask;
        }
      }
    }

    /// <summary>
    /// Copies Bitcount/8 bytes to the datafield from byte StartBit/8 on.
    /// </summary>
    public void SetRawValueByteArray(byte[] datafield, byte[] value)
    {
      Array.Copy(value, 0, datafield, m_StartBit / 8, m_Signal.Bitcount / 8);
    }

    private readonly Frame m_Frame;
    private readonly uint m_StartBit;
    private readonly Signal m_Signal;
  }

  internal sealed class Signal : ISignal, IFieldDef, ILDFSignalSpecialValues
  {
    public Signal(Network network, XElement element)
    {
      m_Name = Xml.Name(element);
      m_Bitcount = Xml.UInt(element, "Bitcount");
      m_HasInitValue = element.Attribute("InitValue") != null || element.Attribute("InitBytes") != null;
      m_InitValue = Xml.UInt(element, "InitValue");
      string initBytes = (string)element.Attribute("InitBytes");
      if (initBytes != null)
      {
        m_InitBytes = initBytes.Split(' ', StringSplitOptions.RemoveEmptyEntries)
          .Select(text => byte.Parse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToArray();
      }
      XElement nested = element.Element("Frame");
      if (nested != null)
      {
        m_StructDef = network.ReadFrame(nested);
      }
    }

    public string Name { get { return m_Name; } }
    public object OpaqueStructDef { get { return m_StructDef; } }
    public ILDFSignalSpecialValues LDFSignalSpecialValues { get { return m_HasInitValue ? this : null; } }
    public uint Bitcount { get { return m_Bitcount; } }
    public bool IsByteArray { get { return m_InitBytes != null; } }
    public uint InitValue { get { return m_InitValue; } }

    public PropertyResult GetByteArrayInitValueByIndex(uint index, ref byte value)
    {
      if (m_InitBytes == null || index >= m_InitBytes.Length)
      {
        return new PropertyResult(false);
      }
      value = m_InitBytes[index];
      return new PropertyResult(true);
    }

    private readonly string m_Name;
    private readonly uint m_Bitcount;
    private readonly bool m_HasInitValue;
    private readonly uint m_InitValue;
    private readonly byte[] m_InitBytes;
    private readonly Frame m_StructDef;
  }

  //===========================================================================
  // Reading the XML form
  //===========================================================================
  internal static class Xml
  {
    public static string Name(XElement element)
    {
      return (string)element.Attribute("Name") ?? "";
    }

    /// <summary>
    /// A whole number written in decimal or as 0x-hex; 0 when the attribute is absent.
    /// </summary>
    public static uint UInt(XElement element, string attribute)
    {
      string text = (string)element.Attribute(attribute);
      if (text == null)
      {
        return 0;
      }
      if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
      {
        return uint.Parse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
      }
      return uint.Parse(text, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// An enumeration member by its name; the fallback when the attribute is absent.
    /// </summary>
    public static T Enum<T>(XElement element, string attribute, T fallback) where T : struct
    {
      string text = (string)element.Attribute(attribute);
      return text == null ? fallback : System.Enum.Parse<T>(text);
    }
  }
}
