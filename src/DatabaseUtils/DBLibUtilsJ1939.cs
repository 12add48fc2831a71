/*
 * Packs and unpacks 29-bit J1939 identifiers with bit masks and decides from a network's
 * attributes whether it uses J1939. The source address sits in bits 0-7, the destination or group
 * byte in bits 8-15, the PDU format in bits 16-23, the data page bits in 24-25, the priority in
 * bits 26-28, and bit 31 marks an extended identifier. A PDU format of 0xF0 or above counts as
 * global.
 */
using System;
using Vector.COMdbLib;

namespace Vector.CANalyzer.DatabaseUtils
{
  /////////////////////////////////////////////////////////////////////////////
  /// <summary>
  ///   Utility fuctions for decoding j1939 id
  /// </summary>
  /////////////////////////////////////////////////////////////////////////////
  public static class DBLibUtilsJ1939
  {
    public const byte AddrGlobal = 0xFF;
    public const byte AddrNull = 0xFE;

    public enum J1939Formats
    {
      NoJ1939 = 0x00,
      OldJ1939 = 0x01,
      NewJ1939 = 0x02
    };

    [Flags]
    private enum J1939Mask : uint
    {
      kMaskIdExtended = 0x80000000u,

      kMaskIdGlobal = 0x00F00000u,

      kMaskIdSA = 0x000000FFu,
      kMaskIdDA = 0x0000FF00u,
      kMaskIdDP = 0x01000000u,
      kMaskIdEDP = 0x02000000u,
      kMaskIdPage = 0x03000000u,

      kMaskIdPGNPF = 0x00FF0000u,
      kMaskIdPGNPS = 0x0000FF00u,
      kMaskIdPGN1 = 0x03FF0000u,
      kMaskIdPGN2 = 0x03FFFF00u,
      kMaskIdPGNProp = 0x00EF0000u,

      kMaskIdPrio = 0x1C000000u,

      kMaskPGNGlobal = 0x0000F000u,
      kMaskPGNDP = 0x00010000u,
      kMaskPGNEDP = 0x00020000u,
      kMaskPGNPage = 0x00030000u,
      kMaskPGNPF = 0x0000FF00u,
      kMaskPGNPS = 0x000000FFu,
      kMaskPGNProp = 0xEF00 // 61184
    }

    public static bool IsPGNGlobal(uint pgn)
    {
      // True when bits 12-15 are all set, meaning the PF byte is 0xF0 or above; 0xFECA passes and
      // 0xEA00 fails.
      return ( pgn & (uint)J1939Mask.kMaskPGNGlobal ) == (uint)J1939Mask.kMaskPGNGlobal;
    }

    public static bool IsIdGlobal(uint id)
    {
      return ( id & (uint)J1939Mask.kMaskIdGlobal ) == (uint)J1939Mask.kMaskIdGlobal;
    }

    public static uint GetPGNFromId(uint id)
    {
      // Example: id 0x18FECA00 is global, so it is masked to 0x00FECA00 and shifted to PGN 0xFECA;
      // id 0x18EA2100 is not global, so the destination byte 0x21 is masked away and the result is
      // 0xEA00.
      id &= IsIdGlobal( id ) ? (uint)J1939Mask.kMaskIdPGN2 : (uint)J1939Mask.kMaskIdPGN1;
      id >>= 8;
      return id;
    }

    public static byte GetSourceFromId(uint id)
    {
      return (byte)( ( id & (uint)J1939Mask.kMaskIdSA ) >> 0 );
    }

    public static byte GetDestinationFromId(uint id)
    {
      // For global ids, bits 8-15 belong to the PGN, so AddrGlobal is returned instead of reading
      // them.
      return (byte)( IsIdGlobal( id ) ? AddrGlobal : ( ( id & (uint)J1939Mask.kMaskIdDA ) >> 8 ) );
    }

    public static byte GetPriorityFromId(uint id)
    {
      return (byte)( ( id & (uint)J1939Mask.kMaskIdPrio ) >> 26 );
    }

    public static uint MakeId(uint pgn, byte source, byte dest, uint prio)
    {
      uint id = ( 0 );

      id |= (uint)J1939Mask.kMaskIdExtended;

      // add source address
      id |= source;

      // add priority
      id |= ( prio << 26 ) & (uint)J1939Mask.kMaskIdPrio;

      // add PGN / destination address
      if (IsPGNGlobal( pgn ))
      {
        // Example: pgn 0xFECA, source 0x00 and prio 6 give 0x80000000 | 0x18000000 | 0x00FECA00 =
        // 0x98FECA00, and dest is ignored.
        id |= ( pgn << 8 ) & (uint)J1939Mask.kMaskIdPGN2;
      }
      else
      {
        id |= ( pgn << 8 ) & (uint)J1939Mask.kMaskIdPGN1;
        // kMaskIdPGN1 discards the PGN's low byte and the destination takes its place; PGN bits
        // above bit 17 are dropped.
        id |= ( (uint)dest << 8 ) & (uint)J1939Mask.kMaskIdDA;
      }

      return id;
    }

    public static uint MakeId(uint pgn, byte source, byte dest, uint prio, byte edp, byte dp)
    {
      uint id = MakeId( pgn, source, dest, prio );

      // add data page bit
      id |= ( (uint)dp << 24 ) & (uint)J1939Mask.kMaskIdDP;

      // add extended data page bit
      id |= ( (uint)edp << 25 ) & (uint)J1939Mask.kMaskIdEDP;

      return id;
    }

    public static J1939Formats GetJ1939Format(IDBNetwork dbNetwork)
    {
      ICANBus canBus = dbNetwork as ICANBus;
      if (canBus == null)
      {
        return J1939Formats.NoJ1939;
      }

      IAttributeAccess attrs = canBus.Attributes;
      if (attrs == null)
      {
        return J1939Formats.NoJ1939;
      }

      double value = 0.0;
      // The checks run in order and the first hit wins: a nonzero J1939PGN or IsNMEA attribute
      // gives OldJ1939, then a matching ProtocolType gives NewJ1939, while non-CAN networks and
      // missing attributes give NoJ1939.
      if (attrs.GetNumberValue("J1939PGN", ref value) == AttributeResult.ATTR_SUCCESS && value != 0)
      {
        return J1939Formats.OldJ1939;
      }

      if (attrs.GetNumberValue("IsNMEA", ref value) == AttributeResult.ATTR_SUCCESS && value != 0)
      {
        return J1939Formats.OldJ1939;
      }

      string protocol = string.Empty;
      if (attrs.GetStringValue("ProtocolType", ref protocol) == AttributeResult.ATTR_SUCCESS &&
         (protocol == "J1939" || protocol == "NMEA2000" || protocol == "ISO11783"))
      {
        return J1939Formats.NewJ1939;
      }

      return J1939Formats.NoJ1939;
    }

    public static bool IsJ1939(this IDBNetwork dbNetwork)
    {
      return GetJ1939Format(dbNetwork) != J1939Formats.NoJ1939;
    }
  }

}
