using System;

namespace Vector.CANalyzer.DatabaseUtils
{
    using Vector.COMdbLib;

    /// <summary>
    /// Lookups search the loaded networks in order and return the first match, so a name or ID
    /// defined in more than one network resolves to the earliest network.
    /// </summary>
    public static class DBLibUtils
    {
        /// <summary>
        /// Returns a frame definition with the given name.
        /// </summary>
        /// <param name="manager">DBLib manager</param>
        /// <param name="name">Name of the frame</param>
        /// <returns>null if there is no frame with this name</returns>
        public static IFrameOrPDU GetFrame(DBLibManager manager, string name)
        {
            // The first network whose frame set knows the name wins, and later networks are not
            // searched.
            foreach (IDBNetwork network in manager.Networks)
            {
                IFrameOrPDU frame = network.FrameOrPDUs.GetFrameOrPDUByName(name);
                if (frame != null)
                {
                    return frame;
                }
            }
            return null;
        }
        /// <summary>
        /// Returns a frame definition with the given name.
        /// </summary>
        /// <param name="manager">DBLib manager</param>
        /// <param name="name">Name of the frame</param>
        /// <param name="channel">Application channel</param>
        /// <returns>null if there is no frame with this name</returns>
        public static IFrameOrPDU GetFrame(DBLibManager manager, string name, ApplicationChannel channel)
        {
            // Only the networks assigned to this application channel are searched, so a frame
            // defined elsewhere returns null here.
            foreach (IDBNetwork network in manager.GetAllNetworksForAppChannel(channel))
            {
                IFrameOrPDU frame = network.FrameOrPDUs.GetFrameOrPDUByName(name);
                if (frame != null)
                {
                    return frame;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a frame definition with the given ID.
        /// </summary>
        /// <param name="manager">DBLib manager</param>
        /// <param name="id">ID of the frame</param>
        /// <returns>null if there is no frame with this id</returns>
        public static IFrameOrPDU GetFrameByID(DBLibManager manager, uint id)
        {
            foreach (IDBNetwork network in manager.Networks)
            {
                IFrameOrPDU frame = network.FrameOrPDUs.GetFrameOrPDUByID(id);
                if (frame != null)
                {
                    return frame;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a frame definition with the given ID.
        /// </summary>
        /// <param name="manager">DBLib manager</param>
        /// <param name="id">ID of the frame</param>
        /// <param name="channel">Application channel</param>
        /// <returns>null if there is no frame with this id</returns>
        public static IFrameOrPDU GetFrameByID(DBLibManager manager, uint id, ApplicationChannel channel)
        {
            // Restricted to the channel's networks, in the order the manager returns them.
            foreach (IDBNetwork network in manager.GetAllNetworksForAppChannel(channel))
            {
                IFrameOrPDU frame = network.FrameOrPDUs.GetFrameOrPDUByID(id);
                if (frame != null)
                {
                    return frame;
                }
            }
            return null;
        }

        /// <summary>
        /// Set the value of a signal to its initial value.
        /// </summary>
        /// <param name="datafield">LIN frame datafield</param>
        /// <param name="mappedSignal">Mapped signal whose value shall be set</param>
        /// <param name="protocolVersion">LIN 1.x or 2.x frame</param>
        /// <returns>true if the initial value has been set, false otherwise</returns>
        public static bool LinSetSignalInitialValue(byte[] datafield, IMappedSignal mappedSignal, LINBaseProtocolVersion protocolVersion)
        {
            // Returns false without touching the datafield when the datafield or mapped signal is
            // null, or when the signal has no LDF special values.
            ILDFSignalSpecialValues specialValues = null;

            // no datafield or mapped signal is not applicable
            if (!((datafield == null) || (mappedSignal == null)))
            {
                if ((specialValues = mappedSignal.Signal.LDFSignalSpecialValues) != null)
                {
                    if (specialValues.IsByteArray)
                    {
                        // create a temporary buffer with maximum length
                        byte[] rawBytes = new byte[8];
                        // Whole bytes only: a 24-bit signal gives 3 bytes, and any remaining bits
                        // below 8 are dropped.
                        UInt32 numberOfRawBytes = ((Vector.COMdbLib.IFieldDef)(mappedSignal.Signal)).Bitcount >> 3;

                        ILINBus iLINBus = mappedSignal.FrameOrPDU.DBNetwork as ILINBus;
                        // Byte order is kept when the network is not a LIN bus or already uses the
                        // requested protocol version; otherwise it is reversed below.
                        if ((iLINBus == null) || (iLINBus.BaseProtocolVersion == protocolVersion))
                        {
                            for (UInt32 i = 0; i < numberOfRawBytes; ++i)
                            {
                                byte value = 0;
                                // get each byte of the array
                                if (!specialValues.GetByteArrayInitValueByIndex(i, ref value).PropertyOK)
                                {
                                    // A single unreadable byte aborts before anything is written,
                                    // so the datafield is never half-updated.
                                    return false;
                                }
                                rawBytes[i] = value;
                            }
                        }
                        else
                        {
                            for (UInt32 i = 0; i < numberOfRawBytes; ++i)
                            {
                                byte value = 0;
                                // get each byte of the array
                                if (!specialValues.GetByteArrayInitValueByIndex(i, ref value).PropertyOK)
                                {
                                    return false;
                                }
                                // Reversed order: with 3 bytes, init byte 0 goes to rawBytes[2]
                                // and byte 2 goes to rawBytes[0].
                                rawBytes[numberOfRawBytes - 1 - i] = value;
                            }
                        }
                            
                        // write the byte array into the datafield
                        mappedSignal.SignalRuntimeValue.SetRawValueByteArray(datafield, rawBytes);
                    }
                    else
                    {
                        // Scalar signals take the plain init value instead of the per-byte path.
                        mappedSignal.SignalRuntimeValue.SetRawValueUInt32(datafield, specialValues.InitValue);
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Indexed by DLC code 0 to 15, giving the byte count; for example, code 11 gives 20 bytes.
        /// </summary>
        private static readonly int[] dlcToDataLength = new[] {
            0, 1, 2, 3, 4, 5, 6, 7, 8, 12, 16, 20, 24, 32, 48, 64
        };

        /// <summary>
        /// Indexed by byte count 0 to 64, giving the smallest code that holds that many bytes; for
        /// example, 20 bytes gives 11 and 21 bytes gives 12.
        /// </summary>
        private static readonly int[] dataLengthToDLC = new[]
            {
                0,                              /* Codes 0-8 mapped 1:1 to byte counts */
                1, 2, 3, 4, 5, 6, 7, 8,
                9, 9, 9, 9,                     /* Codes 9-15 first appear as "no-brainer" rounded-up values for byte counts 10-15. */
                10, 10, 10, 10,                 /* Codes 10-15 then repeat as the rounded-up values for byte counts 16-18, 20-22... */
                11, 11, 11, 11,                 /* ...and then as the rounded-up values for byte counts 24-30, continuing with... */
                12, 12, 12, 12,                 /* ...the rounded-up values for byte counts... etc. until we reach 64 bytes. */
                13, 13, 13, 13, 13, 13, 13, 13,
                14, 14, 14, 14, 14, 14, 14, 14,
                14, 14, 14, 14, 14, 14, 14, 14,
                15, 15, 15, 15, 15, 15, 15, 15,
                15, 15, 15, 15, 15, 15, 15, 15
            };

        /// <summary>Converts a CAN message DLC to frame data length.</summary>
        /// <param name="frame">The CAN message whose DLC is to be converted.</param>
        /// <returns>The frame data length.</returns>
        public static int ConvertDLCToDataLength(ICANFrame frame)
        {
            // A negative result (unknown format) matches neither branch, so the raw DLC is
            // returned unchanged.
            int canfdFlag = IsCANFDMessageAndBRSEnabled(frame);
            int dataLength = frame.DLC;
            int dlc = frame.DLC;

            if (canfdFlag == 0)
            {
                // rounds CAN frames down to 8 bytes.
                if (dlc > 8)
                {
                    dataLength = 8;
                }
            }
            else if (canfdFlag > 0)
            {
                // Codes above 15 are clamped to code 15, so they give 64 bytes.
                dataLength = (dlc > 15) ? dlcToDataLength[15] : dlcToDataLength[dlc];
            }

            return dataLength;
        }

        /// <summary>Converts the data length of a CAN message to its DLC.</summary>
        /// <param name="frame">The CAN message whose data length is to be converted.</param>
        /// <returns>The CAN message DLC.</returns>
        public static int ConvertDataLengthToDLC(ICANFrame frame)
        {
            // As in the reverse conversion, an unknown format returns frame.DLC unchanged.
            int canfdFlag = IsCANFDMessageAndBRSEnabled(frame);
            // frame.DLC is read as a byte count here, not as a code.
            int dataLength = frame.DLC;
            int dlc = frame.DLC;

            if (canfdFlag == 0)
            {
                // rounds CAN frames down to 8 bytes.
                if (dataLength > 8)
                {
                    dlc = 8;
                }
            }
            else if (canfdFlag > 0)
            {
                // Byte counts above 64 are clamped to index 64, which gives code 15.
                dlc = (dataLength > 64) ? dataLengthToDLC[64] : dataLengthToDLC[dataLength];
            }

            return dlc;
        }

        /// <summary>
        /// Checks whether a frame is a frame in which CAN FD with bit rate switch information is coded
        /// </summary>
        /// <param name="frame"></param>
        /// <returns>
        ///    - Returns +1 if the message is a CAN FD message and the BRS bit is disabled.
        ///    - Returns +3 if the message is a CAN FD message and the BRS bit is enabled.
        ///    - Returns  0 if it is a CAN message.
        ///    - Returns -1 if the frame format is unknown.</returns>
        public static int IsCANFDMessageAndBRSEnabled(IFrameOrPDU frame)
        {
            // Stays 0 (CAN) when the frame is null or has no VFrameFormat attribute.
            int    channelConfig = 0;

            if (frame != null)
            {
                double value = 0.0;

                if (frame.Attributes.GetNumberValue("VFrameFormat", ref value) == AttributeResult.OPOK)
                {
                    if ((value == 14.0) || (value == 15.0))
                    {
                        // Bit 0 marks CAN FD, and bit 1 is added only for BRS, so callers test for
                        // greater than 0 and not equal to 1.
                        channelConfig |= 0x01;
                        // A missing or unreadable CANFD_BRS attribute leaves the result at 1.
                        if (frame.Attributes.GetNumberValue("CANFD_BRS", ref value) == AttributeResult.OPOK && value == 1.0)
                        {
                            channelConfig |= 0x02;
                        }
                    }
                    else if ((value == 0.0) || (value == 1.0))
                    {
                        channelConfig = 0;
                    }
                    else
                    {
                        // Any other format value is reported as unknown rather than guessed.
                        channelConfig = -1;
                    }
                }
            }

            return channelConfig;
        }
    }

    public static class DBLibUtilsPDUStreaming
    {
        /// <summary>
        /// Helper flag to activate the streaming(i.e. different IDs) of FlexRay PDUs simply adapting the ID range of a PDU with PduStreamingConfigurator 
        /// </summary>
        public static bool PduStreamingForFlexRayActive { get; set; }

        /// <summary>
        /// Network kinds are checked in a fixed order: AFDX first, then FlexRay, then the database
        /// model.
        /// </summary>
        public static bool IsPDUNetwork(this IDBNetwork dbNetwork)
        {
            if (dbNetwork == null)
            {
                return false;
            }

            IAFDXBus iAfdxBus = dbNetwork as IAFDXBus;
            if (iAfdxBus != null)
            {
                IPDUSet pdus = iAfdxBus.PDUs;
                // AFDX counts as PDU-based only when it actually defines PDUs.
                return (pdus != null) && (pdus.Count != 0);
            }

            IFlexRayCluster iFr = dbNetwork as IFlexRayCluster;
            if (iFr != null)
            {
                // FlexRay clusters depend only on the static flag, not on their content.
                return PduStreamingForFlexRayActive;
            }

            IDatabase database = dbNetwork.Database;
            if ((database != null) && 
                database.SupportsPDUModel && 
                (database.FileType == DatabaseFileType.kDBTypeAutosar) && 
                (database.FormatVersion != null))
            {
                // Only AUTOSAR databases at format version 2.1 or later count as PDU-based.
                FormatVersionType version = database.FormatVersion.VersionType;
                return (version >= FormatVersionType.kFormat2_1);
            }

            return false;
        }
    }
}
