// Stand-in for the host's database library: the types that the library's code calls, and only
// those. The host's own library reads the real database formats; this one is implemented in
// DatabaseLibrary.cs on the plain XML form that the README describes.
namespace Vector.COMdbLib
{
  using System.Collections.Generic;

  //===========================================================================
  // Enumerations
  //===========================================================================
  public enum OpenDatabaseResult
  {
    OpenDatabase_Success,
    OpenDatabase_FileNotFound,
    OpenDatabase_FormatError
  }

  /// <summary>
  /// OPOK and ATTR_SUCCESS are two names of the one success value.
  /// </summary>
  public enum AttributeResult
  {
    ATTR_SUCCESS = 0,
    OPOK = 0,
    ATTR_NOT_FOUND,
    ATTR_WRONG_TYPE
  }

  public enum DatabaseFileType
  {
    kDBTypeUnknown,
    kDBTypeAutosar
  }

  /// <summary>
  /// Ordered: a later format has a greater value.
  /// </summary>
  public enum FormatVersionType
  {
    kFormat1_0,
    kFormat2_0,
    kFormat2_1,
    kFormat3_0,
    kFormat4_0
  }

  public enum LINBaseProtocolVersion
  {
    kLINBaseProtocol1x,
    kLINBaseProtocol2x
  }

  public struct PropertyResult
  {
    public PropertyResult(bool ok) { m_OK = ok; }
    public bool PropertyOK { get { return m_OK; } }
    private readonly bool m_OK;
  }

  //===========================================================================
  // Manager and sets
  //===========================================================================
  public interface IDBManager
  {
    long Configuration { get; }
    void SetConfiguration(long configuration);
    void GetVersionInfo(ref uint minor, ref uint micro, ref uint build, ref string info);
    void Delete();
    OpenDatabaseResult OpenDatabase(string openingInfo, ref IDatabase database);
    void CloseDatabase(IDatabase database);
    IDBNetworkSet DBNetworks { get; }
    IDatabaseSet Databases { get; }
    IEnvVarSet EnvVars { get; }
  }

  public interface IDBNetworkSet : IEnumerable<IDBNetwork> { }
  public interface IDatabaseSet : IEnumerable<IDatabase> { }
  public interface IEnvVarSet : IEnumerable<IEnvVar> { }
  public interface IPDUSet : IEnumerable<IFrameOrPDU> { int Count { get; } }

  public interface IFrameOrPDUSet : IEnumerable<IFrameOrPDU>
  {
    IFrameOrPDU GetFrameOrPDUByName(string name);
    IFrameOrPDU GetFrameOrPDUByID(uint id);
  }

  //===========================================================================
  // Databases and networks
  //===========================================================================
  public interface IDatabase
  {
    string OpenInfoString { get; }
    IDBNetwork DBNetwork { get; }
    bool SupportsPDUModel { get; }
    DatabaseFileType FileType { get; }
    IFormatVersion FormatVersion { get; }
  }

  public interface IFormatVersion
  {
    FormatVersionType VersionType { get; }
  }

  public interface IDBNetwork
  {
    string Name { get; }
    IEnumerable<INode> Nodes { get; }
    IFrameOrPDUSet FrameOrPDUs { get; }
    IAttributeAccess Attributes { get; }
    IDatabase Database { get; }
  }

  public interface ICANBus : IDBNetwork { }
  public interface IFlexRayCluster : IDBNetwork { }

  public interface ILINBus : IDBNetwork
  {
    LINBaseProtocolVersion BaseProtocolVersion { get; }
  }

  public interface IC2XBus : IDBNetwork
  {
    IEnumerable<IC2XNode> C2XNodes { get; }
  }

  public interface IAFDXBus : IDBNetwork
  {
    IPDUSet PDUs { get; }
  }

  public interface INode
  {
    string Name { get; }
  }

  public interface IC2XNode : INode
  {
    IEnumerable<IC2XFrame> TxC2XFrames { get; }
  }

  public interface IEnvVar
  {
    string Name { get; }
  }

  //===========================================================================
  // Attributes
  //===========================================================================
  public interface IAttributeDefinition
  {
    string Name { get; }
  }

  public interface IAttributeAccess
  {
    AttributeResult GetNumberValue(string name, ref double value);
    AttributeResult GetStringValue(string name, ref string value);
    bool AttributeExists(string name);
    IEnumerable<IAttributeDefinition> AllAttributeDefinitions { get; }
  }

  //===========================================================================
  // Frames and signals
  //===========================================================================
  public interface IFrameOrPDU
  {
    string Name { get; }
    uint ID { get; }
    IAttributeAccess Attributes { get; }
    IDBNetwork DBNetwork { get; }
    IEnumerable<IMappedSignal> MappedSignals { get; }
  }

  public interface ICANFrame : IFrameOrPDU
  {
    int DLC { get; }
  }

  public interface IC2XFrame : IFrameOrPDU { }

  public interface IMappedSignal
  {
    ISignal Signal { get; }
    IFrameOrPDU FrameOrPDU { get; }
    ISignalRuntimeValue SignalRuntimeValue { get; }
  }

  public interface ISignal
  {
    string Name { get; }
    /// <summary>The frame nested in this signal, else null.</summary>
    object OpaqueStructDef { get; }
    /// <summary>Null unless the signal has an initial value.</summary>
    ILDFSignalSpecialValues LDFSignalSpecialValues { get; }
  }

  public interface IFieldDef
  {
    uint Bitcount { get; }
  }

  public interface ILDFSignalSpecialValues
  {
    bool IsByteArray { get; }
    uint InitValue { get; }
    PropertyResult GetByteArrayInitValueByIndex(uint index, ref byte value);
  }

  public interface ISignalRuntimeValue
  {
    void SetRawValueUInt32(byte[] datafield, uint value);
    void SetRawValueByteArray(byte[] datafield, byte[] value);
  }
}
