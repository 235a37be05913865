/*
 * Turns Z-Wave Serial API frames into one-line text for logging. GetParameterString chooses a
 * payload layout from the command byte and the direction flags. It walks the payload by fixed
 * offsets and by embedded length bytes, appending name=value pairs that each end in "; ".
 * GetApplicationString names the frame itself. A payload that is only the command byte is read as
 * a header type; otherwise the byte is printed as hex followed by the member name from an enum the
 * caller supplies. Both methods are static and keep no state, so calls may come in any order. A
 * payload too short for its layout yields partial text, because GetParameterString catches the
 * exception the out-of-range index raises.
 */
#region Using

using System;
using System.Text;
using Pridevex.Framework;
using Pridevex.ZWave;
using Pridevex.ZWave.Enums;
using CommandTypes = Pridevex.ZWave.Communication.DataFrame.CommandType;
using HeaderTypes = Pridevex.ZWave.Communication.DataFrame.HeaderType;

#endregion

namespace Pridevex.ZWave.Logging
{
    /// <summary>
    /// Class containing functions that parses SerialApi messages and return
    /// string representation of them.
    /// </summary>
    public static class SerialApiParser
    {
        #region Internal (used by both Controller and Slave)

        /// <summary>
        /// Gets the string representation of a message that contains only a Serial API command.
        /// </summary>
        /// <param name="applicationByte">The application command.</param>
        /// <param name="payload">The payload following the application command.</param>
        /// <param name="isHostToZW">True if this is a command from host to ZW module, false if its the other way.</param>
        /// <param name="isReq">True if the command is a Request command meaning that it has funcid in the parameter that is the last byte of the payload.</param>
        /// <returns>The serial API message as a string.</returns>
        internal static string GetParameterString(byte applicationByte, byte[] payload, Boolean isHostToZW, Boolean isReq)
        {
            // Collects every name=value pair for the chosen layout. Apart from the early return
            // below, the method's result is always this builder's contents. A command whose case
            // appends nothing, or whose direction is not decoded, therefore yields an empty string
            // rather than null.
            StringBuilder sb = new StringBuilder();

            // The command has no parameter
            if (payload != null && payload.Length == 1 && payload[0] == applicationByte)
            {
                // A one-byte payload equal to the command byte is the same shape
                // GetApplicationString treats as a bare header frame. It is treated here as
                // carrying no parameters, so the parameter text is empty. A null payload skips
                // both branches and also ends with an empty string.
                return String.Format("");
            }
            else if (payload != null)
            {
                // We got parameters, so pars them
                try
                {
                    // The cast does not check that the byte names a defined member. An unknown
                    // value reaches the default case and yields an empty string. Most reads below
                    // index the payload with no length check. A payload shorter than its layout
                    // throws and lands in the catch at the bottom, so the text appended before
                    // that point is still returned.
                    switch ((CommandTypes)applicationByte)
                    {
                        // This case and the others that only break print no parameters in either
                        // direction. The result for those commands is an empty string even when
                        // the payload carries bytes.
                        case CommandTypes.None:
                            break;
                        case CommandTypes.CmdSerialApiGetInitData:
                            {
                                // Only the module's reply is decoded here. Its layout is version,
                                // capabilities, a node-mask length at payload[2], the mask bytes,
                                // and then chip type and chip version placed right after the mask.
                                if (!isHostToZW)
                                {
                                    // ver
                                    sb.Append(String.Format("ver={0}; ", Tools.GetHex(payload[0])));
                                    // capability
                                    sb.Append(String.Format("capabilities={0}; ", Tools.GetHex(payload[1])));
                                    // nodes do the bit mask so we can se virtualNodes
                                    byte nodes = 0;
                                    // lenght of the nodemask
                                    if (payload[2] > 0)
                                    {
                                        // payload[2] counts the mask bytes, which start at
                                        // payload[3]. With payload[2]=2 and mask bytes 05 80, bits
                                        // 0 and 2 of the first byte give nodes 001 and 003, and
                                        // bit 7 of the second gives 016. Chip type then sits at
                                        // payload[5] and chip version at payload[6]. A zero length
                                        // skips the "nodes=" field entirely.
                                        sb.Append(String.Format("nodes="));
                                        for (int i = 0; i < payload[2]; i++)
                                        {
                                            byte nodeByte = payload[3 + i];
                                            for (int j = 0; j < 8; j++)
                                            {
                                                // The counter is incremented before the bit test, so
                                                // bit 0 of the first mask byte is node 1 and bit 7
                                                // of the first byte is node 8. Each later byte
                                                // continues the numbering from where the previous
                                                // one stopped.
                                                nodes++;
                                                if ((nodeByte & (1 << j)) > 0)
                                                {
                                                    sb.Append(String.Format("{0} ", nodes.ToString("000")));
                                                }
                                            }
                                        }
                                        // Closes the node list in the same "; " style as every
                                        // other field. The chip fields are read at offsets shifted
                                        // by the mask length, so a wrong length byte moves both of
                                        // them.
                                        sb.Append(String.Format("; "));
                                    }
                                    // chip_type
                                    sb.Append(String.Format("chip_type={0}; ", Tools.GetHex(payload[3 + payload[2]])));
                                    // chip_version
                                    sb.Append(String.Format("chip_version={0}; ", Tools.GetHex(payload[4 + payload[2]])));
                                }
                            }
                            break;
                        // Only frames sent from the host are decoded. The fixed part is the
                        // options mask, generic type and specific type, followed by a
                        // length-prefixed list of node parameters.
                        case CommandTypes.CmdSerialApiApplNodeInformation:
                            {
                                if (isHostToZW)
                                {
                                    // deviceOptionsMask
                                    sb.Append(String.Format("deviceOptionsMask={0}; ", Tools.GetHex(payload[0])));
                                    // generic
                                    sb.Append(String.Format("generic={0}; ", Tools.GetHex(payload[1])));
                                    // specific
                                    sb.Append(String.Format("specific={0}; ", Tools.GetHex(payload[2])));
                                    // lenght of nodeParmlist
                                    if (payload[3] > 0)
                                    {
                                        // payload[3] is the parameter count and the bytes start at
                                        // payload[4]. For example, a count of 3 prints payload[4],
                                        // payload[5] and payload[6]. A count of zero omits the
                                        // nodeParm field.
                                        sb.Append(String.Format("nodeParm="));
                                        for (int i = 0; i < payload[3]; i++)
                                        {
                                            sb.Append(String.Format("{0} ", Tools.GetHex(payload[4 + i])));
                                        }
                                        sb.Append(String.Format("; "));
                                    }
                                }
                            }
                            break;
                        // Only the module-to-host direction is decoded. The layout is rxStatus,
                        // source node, a command length at payload[2], the command bytes, and an
                        // optional destination node after them.
                        case CommandTypes.CmdApplicationCommandHandler:
                            {
                                if (!isHostToZW)
                                {
                                    // rxStatus
                                    sb.Append(String.Format("rxStatus={0}; ", Tools.GetHex(payload[0])));
                                    // sourceNode
                                    sb.Append(String.Format("sourceNode={0}; ", Tools.GetHex(payload[1])));
                                    // length of commands
                                    if (payload[2] > 0)
                                    {
                                        // pCmd
                                        sb.Append(String.Format("pCmd="));
                                        // The loop reads payload[2] bytes starting at payload[3].
                                        // With payload[2]=3, pCmd is payload[3..5]. destNode below
                                        // is printed from payload[6] only if the payload is at
                                        // least seven bytes long.
                                        for (int i = 0; i < payload[2]; i++)
                                        {
                                            sb.Append(String.Format("{0} ", Tools.GetHex(payload[3 + i])));
                                        }
                                        sb.Append(String.Format("; "));
                                    }
                                    // Just to handle keypad bug
                                    if (payload.Length > (3 + payload[2]))
                                    {
                                        // destNode
                                        sb.Append(String.Format("destNode={0}; ", Tools.GetHex(payload[3 + payload[2]])));
                                    }
                                }
                            }
                            break;
                        // Only the module's reply is decoded, and it is a single return byte. The
                        // host's request for this command prints nothing.
                        case CommandTypes.CmdZWaveGetControllerCapabilities:
                            {
                                if (!isHostToZW)
                                {
                                    // RetVal
                                    sb.Append(String.Format("RetVal={0}; ", Tools.GetHex(payload[0])));
                                }
                            }
                            break;
                        // SetTimeouts prints nothing in either direction.
                        case CommandTypes.CmdSerialApiSetTimeouts:
                            break;
                        // Only the reply is decoded. Eight fixed bytes give the application
                        // version and revision plus three two-byte identifiers, each printed as
                        // two hex bytes in payload order. Every byte after them is a bitmask of
                        // supported function IDs.
                        case CommandTypes.CmdSerialApiGetCapabilities:
                            {
                                if (!isHostToZW)
                                {
                                    // AppVersion
                                    sb.Append(String.Format("AppVersion={0}; ", Tools.GetHex(payload[0])));
                                    // AppRevision
                                    sb.Append(String.Format("AppRevision={0}; ", Tools.GetHex(payload[1])));
                                    // ManufacturerId
                                    sb.Append(String.Format("ManufacturerId={0} {1}; ", Tools.GetHex(payload[2]),
                                        Tools.GetHex(payload[3])));
                                    // ManufacturerProductType
                                    sb.Append(String.Format("ManufacturerProductType={0} {1}; ", Tools.GetHex(payload[4]),
                                        Tools.GetHex(payload[5])));
                                    // ManufacturerProductId
                                    sb.Append(String.Format("ManufacturerProductId={0} {1}; ", Tools.GetHex(payload[6]),
                                        Tools.GetHex(payload[7])));
                                    // Supported Command bit mask
                                    byte supportedFuncIds= 0;
                                    // The field label is written even when no mask bytes follow.
                                    // In that case the output is "SupportedFuncIds=; ".
                                    sb.Append(String.Format("SupportedFuncIds="));
                                    // The mask length is whatever remains after the eight fixed
                                    // bytes; the frame carries no separate count for it. Bit j of
                                    // mask byte i stands for function ID 8*i + j + 1. For example,
                                    // payload[8]=03 lists IDs 1 and 2, and payload[9]=01 lists ID
                                    // 9. Each ID is printed through Tools.GetHex.
                                    for (int i = 0; i < (payload.Length - 8); i++)
                                    {
                                        byte supportedByte = payload[i + 8];
                                        for (int j = 0; j < 8; j++)
                                        {
                                            supportedFuncIds++;
                                            if ((supportedByte & (1 << j)) > 0)
                                            {
                                                sb.Append(String.Format("{0} ", Tools.GetHex(supportedFuncIds)));
                                            }
                                        }
                                        
                                    }
                                    sb.Append(String.Format("; "));
                                }
                            }
                            break;
                        case CommandTypes.CmdSerialApiSoftReset:
                            break;
                        // One byte in each direction. The host sends the mode, and the module
                        // answers with a return value.
                        case CommandTypes.CmdZWaveSetRFReceiveMode:
                            {
                                if (isHostToZW)
                                {
                                    // mode
                                    sb.Append(String.Format("mode={0}; ", Tools.GetHex(payload[0])));
                                }
                                else
                                {
                                    // retVal
                                    sb.Append(String.Format("retVal={0}; ", Tools.GetHex(payload[0])));
                                }
                            }
                            break;
                        // Only the host's request is decoded, as two bytes: mode and interrupt
                        // enable.
                        case CommandTypes.CmdZWaveSetSleepMode:
                            {
                                if (isHostToZW)
                                {
                                    // mode
                                    sb.Append(String.Format("mode={0}; ", Tools.GetHex(payload[0])));
                                    // intEnable
                                    sb.Append(String.Format("intEnable={0}; ", Tools.GetHex(payload[1])));
                                }
                            }
                            break;
                        // The host request is destination node, tx options and funcID. The module
                        // side has two shapes, chosen by isReq.
                        case CommandTypes.CmdZWaveSendNodeInformation:
                            {
                                if (isHostToZW)
                                {
                                    // destNode
                                    sb.Append(String.Format("destNode={0}; ", Tools.GetHex(payload[0])));
                                    // txOptions
                                    sb.Append(String.Format("txOptions={0}; ", Tools.GetHex(payload[1])));
                                    // funcID
                                    sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[2])));
                                }
                                else
                                {
                                    // With isReq false the frame is the module's immediate
                                    // response and carries only a return value in payload[0]. With
                                    // isReq true it is the later callback, which carries the
                                    // echoed funcID in payload[0] and the transmit status in
                                    // payload[1]. The same split recurs in most of the
                                    // transmit-style cases below.
                                    if (!isReq)
                                    {
                                        // retVal
                                        sb.Append(String.Format("retVal={0}; ", Tools.GetHex(payload[0])));
                                    }
                                    else
                                    {
                                        // funcID
                                        sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[0])));
                                        // txStatus
                                        sb.Append(String.Format("txStatus={0}; ", Tools.GetHex(payload[1])));
                                    }
                                }
                            }
                            break;
                        // The host request embeds a length-prefixed data block, so the offsets of
                        // the trailing fields depend on that length.
                        case CommandTypes.CmdZWaveSendData:
                            {
                                if (isHostToZW)
                                {
                                    // nodeID
                                    sb.Append(String.Format("nodeID={0}; ", Tools.GetHex(payload[0])));
                                    // payload[1] is the data length L, and the data occupies
                                    // payload[2 .. 1+L]. txOptions follows at 2+L and funcID at
                                    // 3+L. For example, with L=4 the data is payload[2..5],
                                    // txOptions is payload[6] and funcID is payload[7]. With L=0
                                    // no pData is printed, and txOptions and funcID come from
                                    // payload[2] and payload[3].
                                    if (payload[1] > 0)
                                    {
                                        // pData
                                        sb.Append(String.Format("pData="));
                                        for (int i = 0; i < payload[1]; i++)
                                        {
                                            sb.Append(String.Format("{0} ", Tools.GetHex(payload[2 + i])));
                                        }
                                        sb.Append(String.Format("; "));
                                    }
                                    // txOptions
                                    sb.Append(String.Format("txOptions={0}; ", Tools.GetHex(payload[2 + payload[1]])));
                                    // funcID
                                    sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[3 + payload[1]])));
                                }
                                else
                                {
                                    // The response and callback split on isReq works as in the
                                    // SendNodeInformation case.
                                    if (!isReq)
                                    {
                                        // RetVal
                                        sb.Append(String.Format("RetVal={0}; ", Tools.GetHex(payload[0])));
                                    }
                                    else
                                    {
                                        // funcID
                                        sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[0])));
                                        // txStatus
                                        sb.Append(String.Format("txStatus={0}; ", Tools.GetHex(payload[1])));
                                    }
                                }
                            }
                            break;
                        // The host request carries two length-prefixed blocks: a node list and
                        // then a data block. Every later offset is the sum of both lengths.
                        case CommandTypes.CmdZWaveSendDataMulti:
                            {
                                if (isHostToZW)
                                {
                                    // payload[0] is the node count K. When K is zero, nothing at
                                    // all is printed for the request, including txOptions and
                                    // funcID.
                                    if (payload[0] > 0)
                                    {
                                        // pNodeIDList
                                        sb.Append(String.Format("pNodeIDList="));
                                        for (int i = 0; i < payload[0]; i++)
                                        {
                                            // Node IDs in this list are printed as three-digit
                                            // decimal, for example 5 becomes "005". The other
                                            // fields here go through Tools.GetHex.
                                            sb.Append(String.Format("{0} ", payload[1 + i].ToString("000")));
                                        }
                                        sb.Append(String.Format("; "));
                                        // The data length D sits right after the node list at
                                        // payload[1+K], and the data starts at 2+K. For example,
                                        // K=2 with payload[3]=3 gives nodes at payload[1..2] and
                                        // data at payload[4..6]. txOptions is then payload[7] and
                                        // funcID is payload[8].
                                        if (payload[1 + payload[0]] > 0)
                                        {
                                            // pData
                                            sb.Append(String.Format("pData="));
                                            for (int i = 0; i < payload[1 + payload[0]]; i++)
                                            {
                                                sb.Append(String.Format("{0} ", Tools.GetHex(payload[2 + payload[0] + i])));
                                            }
                                            sb.Append(String.Format("; "));
                                        }
                                        // txOptions and funcID follow the data, whose length is at payload[1 + K]
                                        sb.Append(String.Format("txOptions={0}; ", Tools.GetHex(payload[2 + payload[0] + payload[1 + payload[0]]])));
                                        // funcID
                                        sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[3 + payload[0] + payload[1 + payload[0]]])));
                                    }
                                }
                                else
                                {
                                    // The response and callback split on isReq works as in the
                                    // SendNodeInformation case.
                                    if (!isReq)
                                    {
                                        // retVal
                                        sb.Append(String.Format("RetVal={0}; ", Tools.GetHex(payload[0])));
                                    }
                                    else
                                    {
                                        // funcID
                                        sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[0])));
                                        // txStatus
                                        sb.Append(String.Format("txStatus={0}; ", Tools.GetHex(payload[1])));
                                    }
                                }
                            }
                            break;
                        // Only the reply is decoded. Its first twelve bytes are version text and
                        // byte 12 is the library type.
                        case CommandTypes.CmdZWaveGetVersion:
                            {
                                if (!isHostToZW)
                                {
                                    // Creating the decoder for the version text.
                                    System.Text.UTF7Encoding versionEncoding = new System.Text.UTF7Encoding();
                                    // Payloads of twelve bytes or fewer print nothing, because the
                                    // text and the library-type byte are read only together. The
                                    // twelve bytes are decoded with UTF-7, and any trailing zero
                                    // bytes are decoded along with the rest.
                                    if (payload.Length > (12))
                                    {
                                        // Convert the payload into a byte with vesion. Only if payload bigger than 12 bytes.
                                        sb.Append(String.Format("ver={0}; ", versionEncoding.GetString(payload, 0, 12)));
                                        // library type
                                        sb.Append(String.Format("library_type={0}; ", Tools.GetHex(payload[12])));
                                    }
                                }
                            }
                            break;
                        // SendDataAbort prints nothing in either direction.
                        case CommandTypes.CmdZWaveSendDataAbort:
                            break;
                        // One byte in each direction. The host sends the power level, and the
                        // module answers with a return value.
                        case CommandTypes.CmdZWaveRFPowerLevelSet:
                            {
                                if (isHostToZW)
                                {
                                    // powerLevel
                                    sb.Append(String.Format("powerLevel={0}; ", Tools.GetHex(payload[0])));
                                }
                                else
                                {
                                    // retVal
                                    sb.Append(String.Format("retVal={0}; ", Tools.GetHex(payload[0])));
                                }
                            }
                            break;
                        // These send and routing variants print nothing in either direction.
                        case CommandTypes.CmdZWaveSendDataMeta:
                            break;
                        case CommandTypes.CmdZWaveSendDataMR:
                            break;
                        case CommandTypes.CmdZWaveSendDataMetaMR:
                            break;
                        case CommandTypes.CmdZWaveSetRoutingInfo:
                            break;
                        // The host asks for a number of random bytes in one byte. The reply is a
                        // success flag, a count at payload[1], and that many bytes from
                        // payload[2].
                        case CommandTypes.CmdZWaveGetRandom:
                            {
                                if (isHostToZW)
                                {
                                    // noRandomBytes
                                    sb.Append(String.Format("noRandomBytes={0}; ", Tools.GetHex(payload[0])));
                                }
                                else
                                {
                                    // randomGenerationSuccess
                                    sb.Append(String.Format("randomGenerationSuccess={0}; ", Tools.GetHex(payload[0])));
                                    // randombytes count
                                    sb.Append(String.Format("noRandomGenerated="));
                                    // payload[1] is the count; the random bytes follow it.
                                    for (int i = 0; i < payload[1]; i++)
                                    {
                                        // The count itself is not printed; only the bytes after
                                        // the "noRandomGenerated=" label are. For example,
                                        // payload[1]=2 prints payload[2] and payload[3].
                                        sb.Append(String.Format("{0} ", Tools.GetHex(payload[i + 2])));
                                    }
                                    sb.Append(String.Format("; "));
                                }
                            }
                            break;
                        // Only the reply is decoded. The four home ID bytes are printed in payload
                        // order, followed by the node ID from payload[4] in three-digit decimal,
                        // for example 1 becomes "001".
                        case CommandTypes.CmdMemoryGetId:
                            {
                                if (!isHostToZW)
                                {
                                    // HomeID
                                    sb.Append(String.Format("HomeID={0} {1} {2} {3}; ", Tools.GetHex(payload[0]),
                                        Tools.GetHex(payload[1]), Tools.GetHex(payload[2]), Tools.GetHex(payload[3])));
                                    // nodeID
                                    sb.Append(String.Format("NodeID={0}; ", payload[4].ToString("000")));
                                }
                            }
                            break;
                        // The request's two offset bytes are printed separately in payload order,
                        // not combined into one number. The reply is a single value byte.
                        case CommandTypes.CmdMemoryGetByte:
                            {
                                if (isHostToZW)
                                {
                                    // offset
                                    sb.Append(String.Format("offset={0} {1}; ", Tools.GetHex(payload[0]), Tools.GetHex(payload[1])));
                                }
                                else
                                {
                                    // retVal
                                    sb.Append(String.Format("retVal={0}; ", Tools.GetHex(payload[0])));
                                }
                            }
                            break;
                        // Only the two offset bytes of the request are printed; any bytes after
                        // them are not shown. The reply is one return byte.
                        case CommandTypes.CmdMemoryPutByte:
                            {
                                if (isHostToZW)
                                {
                                    // offset
                                    sb.Append(String.Format("offset={0} {1}; ", Tools.GetHex(payload[0]), Tools.GetHex(payload[1])));
                                }
                                else
                                {
                                    // retVal
                                    sb.Append(String.Format("retVal={0}; ", Tools.GetHex(payload[0])));
                                }
                            }
                            break;
                        // The request is a two-byte offset plus a one-byte length.
                        case CommandTypes.CmdMemoryGetBuffer:
                            {
                                if (isHostToZW)
                                {
                                    // offset
                                    sb.Append(String.Format("offset={0} {1}; ", Tools.GetHex(payload[0]), Tools.GetHex(payload[1])));
                                    // length
                                    sb.Append(String.Format("length={0}; ", Tools.GetHex(payload[2])));
                                }
                                else
                                {
                                    // buffer
                                    sb.Append(String.Format("buffer="));
                                    // The reply is printed whole as the buffer. Its length comes
                                    // from the payload size, not from the length field the request
                                    // sent.
                                    for (int i = 0; i < payload.Length; i++)
                                    {
                                        sb.Append(String.Format("{0} ", Tools.GetHex(payload[i])));
                                    }
                                    sb.Append(String.Format("; "));
                                }
                            }
                            break;
                        // The request is a two-byte offset, a two-byte length, the data, and
                        // funcID as the last byte.
                        case CommandTypes.CmdMemoryPutBuffer:
                            {
                                if (isHostToZW)
                                {
                                    // offset
                                    sb.Append(String.Format("offset={0} {1}; ", Tools.GetHex(payload[0]), Tools.GetHex(payload[1])));
                                    // length
                                    sb.Append(String.Format("length={0} {1}; ", Tools.GetHex(payload[2]), Tools.GetHex(payload[3])));
                                    // buffer
                                    sb.Append(String.Format("buffer="));
                                    // The data span is taken from the payload size, not from the
                                    // length bytes. With an 8-byte payload the buffer is
                                    // payload[4..6] and funcID is payload[7]. A 5-byte payload
                                    // prints an empty buffer.
                                    for (int i = 0; i < (payload.Length - 5); i++)
                                    {
                                        sb.Append(String.Format("{0} ", Tools.GetHex(payload[i + 4])));
                                    }
                                    sb.Append(String.Format("; "));
                                    // funcID
                                    sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[payload.Length - 1])));
                                }
                                else
                                {
                                    // The reply is either a return value or, when isReq is set,
                                    // only the callback funcID. Unlike SendData, no transmit
                                    // status is printed.
                                    if (!isReq)
                                    {
                                        // retVal
                                        sb.Append(String.Format("RetVal={0}; ", Tools.GetHex(payload[0])));
                                    }
                                    else
                                    {
                                        // funcID
                                        sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[0])));
                                    }
                                }
                            }
                            break;
                        // The clock and RTC timer commands print nothing in either direction.
                        case CommandTypes.CmdClockSet:
                            break;
                        case CommandTypes.CmdClockGet:
                            break;
                        case CommandTypes.CmdClockCompare:
                            break;
                        case CommandTypes.CmdRtcTimerCreate:
                            break;
                        case CommandTypes.CmdRtcTimerRead:
                            break;
                        case CommandTypes.CmdRtcTimerDelete:
                            break;
                        case CommandTypes.CmdRtcTimerCall:
                            break;
                        // The host sends the node ID. The reply's capability and security bytes
                        // are at payload[0] and payload[1]. payload[2] is not printed, and the
                        // basic, generic and specific types follow at payload[3..5].
                        case CommandTypes.CmdZWaveGetNodeProtocolInfo:
                            {
                                if (isHostToZW)
                                {
                                    // bNodeID
                                    sb.Append(String.Format("bNodeID={0}; ", Tools.GetHex(payload[0])));
                                }
                                else
                                {
                                    // Capability
                                    sb.Append(String.Format("Capability={0}; ", Tools.GetHex(payload[0])));
                                    // Security
                                    sb.Append(String.Format("Security={0}; ", Tools.GetHex(payload[1])));
                                    // Basic
                                    sb.Append(String.Format("Basic={0}; ", Tools.GetHex(payload[3])));
                                    // Generic
                                    sb.Append(String.Format("Generic={0}; ", Tools.GetHex(payload[4])));
                                    // Specific
                                    sb.Append(String.Format("Specific={0}; ", Tools.GetHex(payload[5])));
                                }
                            }
                            break;
                        // No direction test is made here. Whatever payload[0] holds is printed as
                        // funcID for frames going both ways.
                        case CommandTypes.CmdZWaveSetDefault:
                            {
                                // funcID
                                sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[0])));
                            }
                            break;
                        // ReplicationCommandComplete prints nothing in either direction.
                        case CommandTypes.CmdZWaveReplicationCommandComplete:
                            break;
                        // The host request has the same layout as SendData: node, length-prefixed
                        // data, txOptions, then funcID. The offsets work the same way as in that
                        // example.
                        case CommandTypes.CmdZWaveReplicationSendData:
                            {
                                if (isHostToZW)
                                {
                                    // destNode
                                    sb.Append(String.Format("destNodeID={0}; ", Tools.GetHex(payload[0])));
                                    if (payload[1] > 0)
                                    {
                                        // pData
                                        sb.Append(String.Format("pData="));
                                        for (int i = 0; i < payload[1]; i++)
                                        {
                                            sb.Append(String.Format("{0} ", Tools.GetHex(payload[2 + i])));
                                        }
                                        sb.Append(String.Format("; "));
                                    }
                                    // txOptions
                                    sb.Append(String.Format("txOptions={0}; ", Tools.GetHex(payload[2 + payload[1]])));
                                    // funcID
                                    sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[3 + payload[1]])));
                                }
                                else
                                {
                                    // The response and callback split on isReq works as in the
                                    // SendNodeInformation case.
                                    if (!isReq)
                                    {
                                        // RetVal
                                        sb.Append(String.Format("RetVal={0}; ", Tools.GetHex(payload[0])));
                                    }
                                    else
                                    {
                                        // funcID
                                        sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[0])));
                                        // txStatus
                                        sb.Append(String.Format("txStatus={0}; ", Tools.GetHex(payload[1])));
                                    }
                                }
                            }
                            break;
                        // The host request is source node, destination node and funcID. The module
                        // side splits on isReq into a return value or a funcID plus txStatus
                        // callback.
                        case CommandTypes.CmdZWaveAssignReturnRoute:
                            {
                                if (isHostToZW)
                                {
                                    // bSrcNodeID
                                    sb.Append(String.Format("bSrcNodeID={0}; ", Tools.GetHex(payload[0])));
                                    // bDstNodeID
                                    sb.Append(String.Format("bDstNodeID={0}; ", Tools.GetHex(payload[1])));
                                    // funcID
                                    sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[2])));
                                }
                                else
                                {
                                    if (!isReq)
                                    {
                                        // RetVal
                                        sb.Append(String.Format("RetVal={0}; ", Tools.GetHex(payload[0])));
                                    }
                                    else
                                    {
                                        // funcID
                                        sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[0])));
                                        // txStatus
                                        sb.Append(String.Format("txStatus={0}; ", Tools.GetHex(payload[1])));
                                    }
                                }
                            }
                            break;
                        // The host request is a node ID and funcID. The module side splits on
                        // isReq as in the other transmit commands.
                        case CommandTypes.CmdZWaveDeleteReturnRoute:
                            {
                                if (isHostToZW)
                                {
                                    // nodeID
                                    sb.Append(String.Format("nodeID={0}; ", Tools.GetHex(payload[0])));
                                    // funcID
                                    sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[1])));
                                }
                                else
                                {
                                    if (!isReq)
                                    {
                                        // RetVal
                                        sb.Append(String.Format("RetVal={0}; ", Tools.GetHex(payload[0])));
                                    }
                                    else
                                    {
                                        // funcID
                                        sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[0])));
                                        // txStatus
                                        sb.Append(String.Format("txStatus={0}; ", Tools.GetHex(payload[1])));
                                    }
                                }
                            }
                            break;
                        // The host request is a node ID and funcID.
                        case CommandTypes.CmdZWaveRequestNodeNeighborUpdate:
                            {
                                // isReq is not consulted here. Every frame from the module is
                                // printed as funcID and status from payload[0] and payload[1].
                                if (isHostToZW)
                                {
                                    // nodeID
                                    sb.Append(String.Format("nodeID={0}; ", Tools.GetHex(payload[0])));
                                    // funcID
                                    sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[1])));
                                }
                                else
                                {
                                    // funcID
                                    sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[0])));
                                    // txStatus
                                    sb.Append(String.Format("txStatus={0}; ", Tools.GetHex(payload[1])));
                                }
                            }
                            break;
                        // Only module-to-host frames are decoded. A frame longer than four bytes
                        // is a full update that carries node info. Anything shorter prints only
                        // payload[0] as funcID.
                        case CommandTypes.CmdApplicationControllerUpdate:
                            {
                                if (!isHostToZW)
                                {
                                    // In a full update, payload[2] is a length byte that is not
                                    // printed. It counts the basic, generic and specific bytes
                                    // plus the command classes that follow them.
                                    if (payload.Length > 4)
                                    {
                                        // bStatus
                                        sb.Append(String.Format("bStatus={0}; ", Tools.GetHex(payload[0])));
                                        // bNodeID
                                        sb.Append(String.Format("bNodeID={0}; ", Tools.GetHex(payload[1])));
                                        // basic
                                        sb.Append(String.Format("basic={0}; ", Tools.GetHex(payload[3])));
                                        // generic
                                        sb.Append(String.Format("generic={0}; ", Tools.GetHex(payload[4])));
                                        // specific
                                        sb.Append(String.Format("specific={0}; ", Tools.GetHex(payload[5])));
                                        // commandclasses
                                        sb.Append(String.Format("commandclasses="));
                                        // The loop prints payload[2] minus 3 command classes
                                        // starting at payload[6]. For example, payload[2]=5 prints
                                        // payload[6] and payload[7]. A length below 3 makes the
                                        // bound negative, so no classes are printed. The
                                        // subtraction is done in int, so it cannot wrap.
                                        for (int i = 0; i < (payload[2] - 3); i++)
                                        {
                                            sb.Append(String.Format("{0} ", Tools.GetHex(payload[6 + i])));
                                        }
                                        sb.Append(String.Format("; "));
                                    }
                                    else
                                    {
                                        // funcID
                                        sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[0])));
                                    }
                                }
                            }
                            break;
                        // The host request is printed only when it has at least two bytes, as mode
                        // and funcID. Replies longer than four bytes carry status and node info,
                        // and shorter replies print only funcID.
                        case CommandTypes.CmdZWaveAddNodeToNetwork:
                            {
                                if (isHostToZW)
                                {
                                    if (payload.Length > 1)
                                    {
                                        // mode
                                        sb.Append(String.Format("mode={0}; ", Tools.GetHex(payload[0])));
                                        // funcID
                                        sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[1])));
                                    }
                                }
                                else
                                {
                                    // In a full reply, payload[3] is an unprinted length covering
                                    // the three type bytes at payload[4..6] plus the command
                                    // classes from payload[7].
                                    if (payload.Length > 4)
                                    {
                                        // funcID
                                        sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[0])));
                                        // bStatus
                                        sb.Append(String.Format("bStatus={0}; ", Tools.GetHex(payload[1])));
                                        // bSource
                                        sb.Append(String.Format("bSource={0}; ", Tools.GetHex(payload[2])));
                                        // basic
                                        sb.Append(String.Format("basic={0}; ", Tools.GetHex(payload[4])));
                                        // generic
                                        sb.Append(String.Format("generic={0}; ", Tools.GetHex(payload[5])));
                                        // specific
                                        sb.Append(String.Format("specific={0}; ", Tools.GetHex(payload[6])));
                                        // commandclasses
                                        sb.Append(String.Format("commandclasses="));
                                        // With payload[3]=5 the classes are payload[7] and
                                        // payload[8], because 5 minus 3 gives 2. As in the
                                        // controller-update case, a length under 3 prints no
                                        // classes.
                                        for (int i = 0; i < (payload[3] - 3); i++)
                                        {
                                            sb.Append(String.Format("{0} ", Tools.GetHex(payload[7 + i])));
                                        }
                                        sb.Append(String.Format("; "));
                                    }
                                    else
                                    {
                                        // funcID
                                        sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[0])));
                                    }
                                }
                            }
                            break;
                        // Uses the same guards and reply layout as the AddNodeToNetwork case: mode
                        // and funcID from the host, and funcID, status, source, an unprinted
                        // length, three type bytes and command classes from the module.
                        case CommandTypes.CmdZWaveRemoveNodeFromNetwork:
                            {
                                if (isHostToZW)
                                {
                                    if (payload.Length > 1)
                                    {
                                        // mode
                                        sb.Append(String.Format("mode={0}; ", Tools.GetHex(payload[0])));
                                        // funcID
                                        sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[1])));
                                    }
                                }
                                else
                                {
                                    if (payload.Length > 4)
                                    {
                                        // funcID
                                        sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[0])));
                                        // bStatus
                                        sb.Append(String.Format("bStatus={0}; ", Tools.GetHex(payload[1])));
                                        // bSource
                                        sb.Append(String.Format("bSource={0}; ", Tools.GetHex(payload[2])));
                                        // basic
                                        sb.Append(String.Format("basic={0}; ", Tools.GetHex(payload[4])));
                                        // generic
                                        sb.Append(String.Format("generic={0}; ", Tools.GetHex(payload[5])));
                                        // specific
                                        sb.Append(String.Format("specific={0}; ", Tools.GetHex(payload[6])));
                                        // commandclasses
                                        sb.Append(String.Format("commandclasses="));
                                        for (int i = 0; i < (payload[3] - 3); i++)
                                        {
                                            sb.Append(String.Format("{0} ", Tools.GetHex(payload[7 + i])));
                                        }
                                        sb.Append(String.Format("; "));
                                    }
                                    else
                                    {
                                        // funcID
                                        sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[0])));
                                    }
                                }
                            }
                            break;
                        // The layout matches AddNodeToNetwork, but neither direction has a length
                        // guard. A short reply throws partway through, so only the fields read
                        // before the end of the payload remain in the text.
                        case CommandTypes.CmdZWaveCreateNewPrimary:
                            {
                                if (isHostToZW)
                                {
                                    // mode
                                    sb.Append(String.Format("mode={0}; ", Tools.GetHex(payload[0])));
                                    // funcID
                                    sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[1])));
                                }
                                else
                                {
                                    // funcID
                                    sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[0])));
                                    // bStatus
                                    sb.Append(String.Format("bStatus={0}; ", Tools.GetHex(payload[1])));
                                    // bSource
                                    sb.Append(String.Format("bSource={0}; ", Tools.GetHex(payload[2])));
                                    // basic
                                    sb.Append(String.Format("basic={0}; ", Tools.GetHex(payload[4])));
                                    // generic
                                    sb.Append(String.Format("generic={0}; ", Tools.GetHex(payload[5])));
                                    // specific
                                    sb.Append(String.Format("specific={0}; ", Tools.GetHex(payload[6])));
                                    // commandclasses
                                    sb.Append(String.Format("commandclasses="));
                                    for (int i = 0; i < (payload[3] - 3); i++)
                                    {
                                        sb.Append(String.Format("{0} ", Tools.GetHex(payload[7 + i])));
                                    }
                                    sb.Append(String.Format("; "));
                                }
                            }
                            break;
                        // Each fixed field is appended only when the payload reaches its index. A
                        // truncated frame therefore prints the fields it actually has instead of
                        // stopping at the first missing one.
                        case CommandTypes.CmdZWaveControllerChange:
                            {
                                if (isHostToZW)
                                {
                                    // mode
                                    if (payload.Length > 0) sb.Append(String.Format("mode={0}; ", Tools.GetHex(payload[0])));
                                    // funcID
                                    if (payload.Length > 1) sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[1])));
                                }
                                else
                                {
                                    // funcID
                                    if (payload.Length > 0) sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[0])));
                                    // bStatus
                                    if (payload.Length > 1) sb.Append(String.Format("bStatus={0}; ", Tools.GetHex(payload[1])));
                                    // bSource
                                    if (payload.Length > 2) sb.Append(String.Format("bSource={0}; ", Tools.GetHex(payload[2])));
                                    // basic
                                    if (payload.Length > 4) sb.Append(String.Format("basic={0}; ", Tools.GetHex(payload[4])));
                                    // generic
                                    if (payload.Length > 5) sb.Append(String.Format("generic={0}; ", Tools.GetHex(payload[5])));
                                    // specific
                                    if (payload.Length > 6) sb.Append(String.Format("specific={0}; ", Tools.GetHex(payload[6])));
                                    // commandclasses
                                    sb.Append(String.Format("commandclasses="));
                                    // In the reply direction the "commandclasses=" label is always
                                    // written. The loop uses payload[3] minus 3 as its count and
                                    // reads from payload[7]. For example, payload[3]=4 prints only
                                    // payload[7].
                                    if (payload.Length > 2)
                                    {
                                        for (int i = 0; i < (payload[3] - 3); i++)
                                        {
                                            sb.Append(String.Format("{0} ", Tools.GetHex(payload[7 + i])));
                                        }
                                    }
                                    sb.Append(String.Format("; "));
                                }
                            }
                            break;
                        // These return-route and neighbor-update variants print nothing in either
                        // direction.
                        case CommandTypes.CmdZWaveRequestNodeNeighborUpdateMR:
                            break;
                        case CommandTypes.CmdZWaveAssignReturnRouteMR:
                            break;
                        // The host request is mode and funcID. The reply prints funcID, status and
                        // source from payload[0..2].
                        case CommandTypes.CmdZWaveSetLearnMode:
                            {
                                if (isHostToZW)
                                {
                                    // mode
                                    sb.Append(String.Format("mode={0}; ", Tools.GetHex(payload[0])));
                                    // funcID
                                    sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[1])));
                                }
                                else
                                {
                                    // funcID
                                    sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[0])));
                                    // bStatus
                                    sb.Append(String.Format("bStatus={0}; ", Tools.GetHex(payload[1])));
                                    // bSource
                                    sb.Append(String.Format("bSource={0}; ", Tools.GetHex(payload[2])));
                                    // pCmd
                                    sb.Append(String.Format("pCmd="));
                                    // The count is payload[3] minus 3 and the bytes are read from
                                    // payload[7], so payload[3..6] are not printed on their own.
                                    // For example, payload[3]=5 prints payload[7] and payload[8].
                                    for (int i = 0; i < (payload[3] - 3); i++)
                                    {
                                        sb.Append(String.Format("{0} ", Tools.GetHex(payload[7 + i])));
                                    }
                                    sb.Append(String.Format("; "));
                                }
                            }
                            break;
                        case CommandTypes.CmdZWaveAssignSucReturnRoute:
                            {
                                if (isHostToZW)
                                {
                                    // bSrcNodeId
                                    sb.Append(String.Format("bSrcNodeId={0}; ", Tools.GetHex(payload[0])));
                                    // funcID
                                    sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[1])));
                                    // funcID
                                    sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[2])));
                                }
                                else
                                {
                                    // The response and callback split on isReq works as in the
                                    // SendNodeInformation case.
                                    if (!isReq)
                                    {
                                        // RetVal
                                        sb.Append(String.Format("RetVal={0}; ", Tools.GetHex(payload[0])));
                                    }
                                    else
                                    {
                                        // funcID
                                        sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[0])));
                                        // txStatus
                                        sb.Append(String.Format("txStatus={0}; ", Tools.GetHex(payload[1])));
                                    }
                                }
                            }
                            break;
                        // The host request is a state byte and a capabilities byte. The reply is a
                        // single return value.
                        case CommandTypes.CmdZWaveEnableSuc:
                            {
                                if (isHostToZW)
                                {
                                    // state
                                    sb.Append(String.Format("state={0}; ", Tools.GetHex(payload[0])));
                                    // capabilities
                                    sb.Append(String.Format("capabilities={0}; ", Tools.GetHex(payload[1])));
                                }
                                else
                                {
                                    // retVal
                                    sb.Append(String.Format("retVal={0}; ", Tools.GetHex(payload[0])));
                                }
                            }
                            break;
                        // The host request is only a funcID. The module side splits on isReq into
                        // a return value or a funcID plus txStatus callback.
                        case CommandTypes.CmdZWaveRequestNetworkUpdate:
                            {
                                if (isHostToZW)
                                {
                                    // funcID
                                    sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[0])));
                                }
                                else
                                {
                                    if (!isReq)
                                    {
                                        // RetVal
                                        sb.Append(String.Format("RetVal={0}; ", Tools.GetHex(payload[0])));
                                    }
                                    else
                                    {
                                        // funcID
                                        sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[0])));
                                        // txStatus
                                        sb.Append(String.Format("txStatus={0}; ", Tools.GetHex(payload[1])));
                                    }
                                }
                            }
                            break;
                        // The host request is five fixed bytes, ending in funcID at payload[4]. A
                        // shorter payload stops the output at the first missing byte.
                        case CommandTypes.CmdZWaveSetSucNodeId:
                            {
                                if (isHostToZW)
                                {
                                    // nodeID
                                    sb.Append(String.Format("nodeID={0}; ", Tools.GetHex(payload[0])));
                                    // SUCState
                                    sb.Append(String.Format("SUCState={0}; ", Tools.GetHex(payload[1])));
                                    // bTxOption
                                    sb.Append(String.Format("bTxOption={0}; ", Tools.GetHex(payload[2])));
                                    // capabilities
                                    sb.Append(String.Format("capabilities={0}; ", Tools.GetHex(payload[3])));
                                    // funcID
                                    sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[4])));
                                }
                                else
                                {
                                    if (!isReq)
                                    {
                                        // RetVal
                                        sb.Append(String.Format("RetVal={0}; ", Tools.GetHex(payload[0])));
                                    }
                                    else
                                    {
                                        // funcID
                                        sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[0])));
                                        // txStatus
                                        sb.Append(String.Format("txStatus={0}; ", Tools.GetHex(payload[1])));
                                    }
                                }
                            }
                            break;
                        // The host request is a node ID and funcID. The module side splits on
                        // isReq as above.
                        case CommandTypes.CmdZWaveDeleteSucReturnRoute:
                            {
                                if (isHostToZW)
                                {
                                    // nodeID
                                    sb.Append(String.Format("nodeID={0}; ", Tools.GetHex(payload[0])));
                                    // funcID
                                    sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[1])));
                                }
                                else
                                {
                                    if (!isReq)
                                    {
                                        // retVal
                                        sb.Append(String.Format("retVal={0}; ", Tools.GetHex(payload[0])));
                                    }
                                    else
                                    {
                                        // funcID
                                        sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[0])));
                                        // txStatus
                                        sb.Append(String.Format("txStatus={0}; ", Tools.GetHex(payload[1])));
                                    }
                                }
                            }
                            break;
                        // Only the reply is decoded, as one node ID byte.
                        case CommandTypes.CmdZWaveGetSucNodeId:
                            {
                                if (!isHostToZW)
                                {
                                    // SUCNodeID
                                    sb.Append(String.Format("SUCNodeID={0}; ", Tools.GetHex(payload[0])));
                                }
                            }
                            break;
                        // The host request is node, tx option and funcID. The module side splits
                        // on isReq into a return value or a funcID plus txStatus callback.
                        case CommandTypes.CmdZWaveSendSucId:
                            {
                                if (isHostToZW)
                                {
                                    // node
                                    sb.Append(String.Format("node={0}; ", Tools.GetHex(payload[0])));
                                    // txOption
                                    sb.Append(String.Format("txOption={0}; ", Tools.GetHex(payload[1])));
                                    // funcID
                                    sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[2])));
                                }
                                else
                                {
                                    if (!isReq)
                                    {
                                        // RetVal
                                        sb.Append(String.Format("RetVal={0}; ", Tools.GetHex(payload[0])));
                                    }
                                    else
                                    {
                                        // funcID
                                        sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[0])));
                                        // txStatus
                                        sb.Append(String.Format("txStatus={0}; ", Tools.GetHex(payload[1])));
                                    }
                                }
                            }
                            break;
                        // AssignSucReturnRouteMR prints nothing in either direction.
                        case CommandTypes.CmdZWaveAssignSucReturnRouteMR:
                            break;
                        // The host request is a node ID and funcID. The module side splits on
                        // isReq as in the other transmit commands.
                        case CommandTypes.CmdZWaveRediscoveryNeeded:
                            {
                                if (isHostToZW)
                                {
                                    // bNodeID
                                    sb.Append(String.Format("bNodeID={0}; ", Tools.GetHex(payload[0])));
                                    // funcID
                                    sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[1])));
                                }
                                else
                                {
                                    if (!isReq)
                                    {
                                        // retVal
                                        sb.Append(String.Format("retVal={0}; ", Tools.GetHex(payload[0])));
                                    }
                                    else
                                    {
                                        // funcID
                                        sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[0])));
                                        // txStatus
                                        sb.Append(String.Format("txStatus={0}; ", Tools.GetHex(payload[1])));
                                    }
                                }
                            }
                            break;
                        // The host sends one node ID, and the module answers with a single return
                        // value. No callback shape is decoded here.
                        case CommandTypes.CmdZWaveRequestNodeInfo:
                            {
                                if (isHostToZW)
                                {
                                    // NodeID
                                    sb.Append(String.Format("NodeID={0}; ", Tools.GetHex(payload[0])));
                                }
                                else
                                {
                                    // retVal
                                    sb.Append(String.Format("retVal={0}; ", Tools.GetHex(payload[0])));
                                }
                            }
                            break;
                        // The host request is a node ID and funcID. A module reply is either a
                        // return value or, when isReq is set, the funcID plus status callback.
                        case CommandTypes.CmdZWaveRemoveFailedNodeId:
                            {
                                if (isHostToZW)
                                {
                                    // nodeID
                                    sb.Append(String.Format("nodeID={0}; ", Tools.GetHex(payload[0])));
                                    // funcID
                                    sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[1])));
                                }
                                else
                                {
                                    if (!isReq)
                                    {
                                        // retVal
                                        sb.Append(String.Format("retVal={0}; ", Tools.GetHex(payload[0])));
                                    }
                                    else
                                    {
                                        // funcID
                                        sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[0])));
                                        // txStatus
                                        sb.Append(String.Format("txStatus={0}; ", Tools.GetHex(payload[1])));
                                    }
                                }
                            }
                            break;
                        // One byte in each direction: the node ID from the host, and a return
                        // value from the module.
                        case CommandTypes.CmdZWaveIsFailedNode:
                            {
                                if (isHostToZW)
                                {
                                    // nodeID
                                    sb.Append(String.Format("nodeID={0}; ", Tools.GetHex(payload[0])));
                                }
                                else
                                {
                                    // retVal
                                    sb.Append(String.Format("retVal={0}; ", Tools.GetHex(payload[0])));
                                }
                            }
                            break;
                        // Has the same request and reply shapes as RemoveFailedNodeId.
                        case CommandTypes.CmdZWaveReplaceFailedNode:
                            {
                                if (isHostToZW)
                                {
                                    // nodeID
                                    sb.Append(String.Format("nodeID={0}; ", Tools.GetHex(payload[0])));
                                    // funcID
                                    sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[1])));
                                }
                                else
                                {
                                    if (!isReq)
                                    {
                                        // retVal
                                        sb.Append(String.Format("retVal={0}; ", Tools.GetHex(payload[0])));
                                    }
                                    else
                                    {
                                        // funcID
                                        sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[0])));
                                        // txStatus
                                        sb.Append(String.Format("txStatus={0}; ", Tools.GetHex(payload[1])));
                                    }
                                }
                            }
                            break;
                        // The timer commands print nothing in either direction.
                        case CommandTypes.CmdTimerStart:
                            break;
                        case CommandTypes.CmdTimerRestart:
                            break;
                        case CommandTypes.CmdTimerCancel:
                            break;
                        case CommandTypes.CmdTimerCall:
                            break;
                        // The host request is four fixed bytes: node, two removal flags and
                        // funcID.
                        case CommandTypes.CmdGetRoutingTableLine:
                            {
                                if (isHostToZW)
                                {
                                    // bNodeID
                                    sb.Append(String.Format("bNodeID={0}; ", Tools.GetHex(payload[0])));
                                    // bRemoveBad 
                                    sb.Append(String.Format("bRemoveBad={0}; ", Tools.GetHex(payload[1])));
                                    // bRemoveNonReps 
                                    sb.Append(String.Format("bRemoveNonReps={0}; ", Tools.GetHex(payload[2])));
                                    // funcID
                                    sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[3])));
                                }
                                else
                                {
                                    // Node bit mask so we can se virtualNodes
                                    byte nodes = 0;
                                    // Unlike GetInitData, the reply has no length byte. Every
                                    // payload byte is treated as node mask. For example, a reply
                                    // of 02 00 01 lists node 002 and node 017, because the third
                                    // byte's bit 0 is the seventeenth bit.
                                    sb.Append(String.Format("Nodes="));
                                    for (int i = 0; i < payload.Length; i++)
                                    {
                                        byte nodeByte = payload[i];
                                        for (int j = 0; j < 8; j++)
                                        {
                                            nodes++;
                                            if ((nodeByte & (1 << j)) > 0)
                                            {
                                                sb.Append(String.Format("{0} ", nodes.ToString("000")));
                                            }
                                        }
                                    }
                                    sb.Append(String.Format("; "));
                                }
                            }
                            break;
                        // One byte in each direction. The host's byte is printed as counter, and
                        // the module's byte as retVal.
                        case CommandTypes.CmdGetTXCounter:
                            {
                                if (isHostToZW)
                                {
                                    // counter
                                    sb.Append(String.Format("counter={0}; ", Tools.GetHex(payload[0])));
                                }
                                else
                                {
                                    // retVal
                                    sb.Append(String.Format("retVal={0}; ", Tools.GetHex(payload[0])));
                                }
                            }
                            break;
                        // Only the host's request is decoded, as one counter byte.
                        case CommandTypes.CmdResetTXCounter:
                            {
                                if (isHostToZW)
                                {
                                    // counter
                                    sb.Append(String.Format("counter={0}; ", Tools.GetHex(payload[0])));
                                }
                            }
                            break;
                        // The host request prints node, capability and security from
                        // payload[0..2]. payload[3] is not printed, the three type bytes follow at
                        // payload[4..6], and funcID is at payload[7].
                        case CommandTypes.CmdStoreNodeInfo:
                            {
                                if (isHostToZW)
                                {
                                    // bNodeID
                                    sb.Append(String.Format("bNodeID={0}; ", Tools.GetHex(payload[0])));
                                    // capability
                                    sb.Append(String.Format("capability={0}; ", Tools.GetHex(payload[1])));
                                    // security
                                    sb.Append(String.Format("security={0}; ", Tools.GetHex(payload[2])));
                                    // basic
                                    sb.Append(String.Format("basic={0}; ", Tools.GetHex(payload[4])));
                                    // generic
                                    sb.Append(String.Format("generic={0}; ", Tools.GetHex(payload[5])));
                                    // specific
                                    sb.Append(String.Format("specific={0}; ", Tools.GetHex(payload[6])));
                                    // funcID
                                    sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[7])));
                                }
                                else
                                {
                                    // The reply is either a return value or, when isReq is set,
                                    // only the callback funcID, with no status byte.
                                    if (!isReq)
                                    {
                                        // retVal
                                        sb.Append(String.Format("retVal={0}; ", Tools.GetHex(payload[0])));
                                    }
                                    else
                                    {
                                        // funcID
                                        sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[0])));
                                    }
                                }
                            }
                            break;
                        case CommandTypes.CmdStoreHomeId:
                            {
                                if (isHostToZW)
                                {
                                    // pHomeID
                                    sb.Append(String.Format("pHomeID="));
                                    // The home ID is always taken as exactly four bytes from
                                    // payload[0], with no length byte. The node ID follows at
                                    // payload[4].
                                    for (int i = 0; i < 4; i++)
                                    {
                                        sb.Append(String.Format("{0} ", Tools.GetHex(payload[i])));
                                    }
                                    sb.Append(String.Format("; "));
                                    // bNodeID
                                    sb.Append(String.Format("bNodeID={0}; ", Tools.GetHex(payload[4])));
                                }
                            }
                            break;
                        // These route-lock, demo and test commands print nothing in either
                        // direction.
                        case CommandTypes.CmdLockRouteResponse:
                            break;
                        case CommandTypes.CmdZWaveSendDataRouteDemo:
                            break;
                        case CommandTypes.CmdSerialApiTest:
                            break;
                        // The host request is node, power level and funcID. The module side splits
                        // on isReq into a return value or a funcID plus txStatus callback.
                        case CommandTypes.CmdZWaveSendTestFrame:
                            {
                                if (isHostToZW)
                                {
                                    // nodeID
                                    sb.Append(String.Format("nodeID={0}; ", Tools.GetHex(payload[0])));
                                    // powerLevel
                                    sb.Append(String.Format("powerLevel={0}; ", Tools.GetHex(payload[1])));
                                    // funcID
                                    sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[2])));
                                }
                                else
                                {
                                    if (!isReq)
                                    {
                                        // retVal
                                        sb.Append(String.Format("retVal={0}; ", Tools.GetHex(payload[0])));
                                    }
                                    else
                                    {
                                        // funcID
                                        sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[0])));
                                        // txStatus
                                        sb.Append(String.Format("txStatus={0}; ", Tools.GetHex(payload[1])));
                                    }
                                }
                            }
                            break;
                        // Only the host request is decoded: destination node, listening flag,
                        // generic type, specific type, and a count at payload[4] followed by that
                        // many parameter bytes.
                        case CommandTypes.CmdSerialApiSlaveNodeInfo:
                            {
                                if (isHostToZW)
                                {
                                    // destNode
                                    sb.Append(String.Format("destNode={0}; ", Tools.GetHex(payload[0])));
                                    // listening
                                    sb.Append(String.Format("listening={0}; ", Tools.GetHex(payload[1])));
                                    // genericType
                                    sb.Append(String.Format("genericType={0}; ", Tools.GetHex(payload[2])));
                                    // specificType
                                    sb.Append(String.Format("specificType={0}; ", Tools.GetHex(payload[3])));
                                    // length of nodeParmlist
                                    sb.Append(String.Format("nodeParm="));
                                    // The "nodeParm=" label is written even when the count is
                                    // zero, which gives "nodeParm=; ". For example, a count of 2
                                    // prints payload[5] and payload[6].
                                    for (int i = 0; i < payload[4]; i++)
                                    {
                                        sb.Append(String.Format("{0} ", Tools.GetHex(payload[5 + i])));
                                    }
                                    sb.Append(String.Format("; "));
                                }
                            }
                            break;
                        // ApplicationSlaveCommandHandler prints nothing in either direction.
                        case CommandTypes.CmdApplicationSlaveCommandHandler:
                            break;
                        // The host request is source node, destination node, tx options and
                        // funcID. The module side splits on isReq as in the other transmit
                        // commands.
                        case CommandTypes.CmdZWaveSendSlaveNodeInfo:
                            {
                                if (isHostToZW)
                                {
                                    // srcNode
                                    sb.Append(String.Format("srcNode={0}; ", Tools.GetHex(payload[0])));
                                    // destNode
                                    sb.Append(String.Format("destNode={0}; ", Tools.GetHex(payload[1])));
                                    // txOptions
                                    sb.Append(String.Format("txOptions={0}; ", Tools.GetHex(payload[2])));
                                    // funcID
                                    sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[3])));
                                }
                                else
                                {
                                    if (!isReq)
                                    {
                                        // RetVal
                                        sb.Append(String.Format("retVal={0}; ", Tools.GetHex(payload[0])));
                                    }
                                    else
                                    {
                                        // funcID
                                        sb.Append(String.Format("funcID={0}; ", Tools.GetHex(payload[0])));
                                        // txStatus
                                        sb.Append(String.Format("txStatus={0}; ", Tools.GetHex(payload[1])));
                                    }
                                }
                            }
                            break;
                        // These slave data and learn-mode commands print nothing in either
                        // direction.
                        case CommandTypes.CmdZWaveSendSlaveData:
                            break;
                        case CommandTypes.CmdZWaveSetSlaveLearnMode:
                            break;
                        case CommandTypes.CmdZWaveGetVirtualNodes:
                            {
                                if (!isHostToZW)
                                {
                                    // Node bit mask so we can se virtualNodes
                                    byte nodes = 0;
                                    sb.Append(String.Format("Nodes="));
                                    // As in GetRoutingTableLine, the whole reply is a node mask
                                    // with no length byte, and the first bit is node 001.
                                    for (int i = 0; i < payload.Length; i++)
                                    {
                                        byte nodeByte = payload[i];
                                        for (int j = 0; j < 8; j++)
                                        {
                                            nodes++;
                                            if ((nodeByte & (1 << j)) > 0)
                                            {
                                                sb.Append(String.Format("{0} ", nodes.ToString("000")));
                                            }
                                        }
                                    }
                                    sb.Append(String.Format("; "));
                                }
                            }
                            break;
                        // One byte in each direction: the node ID from the host, and a return
                        // value from the module.
                        case CommandTypes.CmdZWaveIsVirtualNode:
                            {
                                if (isHostToZW)
                                {
                                    sb.Append(String.Format("nodeID={0}; ", Tools.GetHex(payload[0])));
                                }
                                else
                                {
                                    sb.Append(String.Format("retVal={0}; ", Tools.GetHex(payload[0])));
                                }
                            }
                            break;
                        // ZWaveReservedSSD prints nothing in either direction.
                        case CommandTypes.CmdZWaveReservedSSD:
                            break;
                        // Only module-to-host frames are decoded. The layout is rxStatus,
                        // destination, source, a command length L at payload[3], the command from
                        // payload[4], and an optional multicast node mask after the command.
                        case CommandTypes.CmdApplicationCommandHandler_Bridge:
                            {
                                if (!isHostToZW)
                                {
                                    // rxStatus
                                    sb.Append(String.Format("rxStatus={0}; ", Tools.GetHex(payload[0])));
                                    // destNodeID
                                    sb.Append(String.Format("destNodeID={0}; ", Tools.GetHex(payload[1])));
                                    // srcNodeID
                                    sb.Append(String.Format("srcNodeID={0}; ", Tools.GetHex(payload[2])));
                                    // Command Length
                                    if (payload[3] > 0)
                                    {
                                        sb.Append(String.Format("pCmd="));
                                        for (int i = 0; i < payload[3]; i++)
                                        {
                                            sb.Append(String.Format("{0} ", Tools.GetHex(payload[4 + i])));
                                        }
                                        sb.Append(String.Format("; "));
                                    }
                                    // Just to handle keypad bug
                                    if (payload.Length > (4 + payload[3]))
                                    {
                                        // multiDestinationSize
                                        byte nodes = 0;
                                        // Node bit mask so we can se multiple dest nodes
                                        sb.Append(String.Format("multiDestsNodes="));
                                        for (int i = 0; i < payload[4 + payload[3]]; i++)
                                        {
                                            byte nodeByte = payload[5 + payload[3] + i];
                                            for (int j = 0; j < 8; j++)
                                            {
                                                nodes++;
                                                if ((nodeByte & (1 << j)) > 0)
                                                {
                                                    sb.Append(String.Format("{0} ", nodes.ToString("000")));
                                                }
                                            }
                                        }
                                        sb.Append(String.Format("; "));
                                    }
                                }
                            }
                            break;
                        // Only the host request is decoded, as one state byte.
                        case CommandTypes.CmdZWaveSetPromiscuousMode:
                            {
                                if (isHostToZW)
                                {
                                    // state
                                    sb.Append(String.Format("state={0}; ", Tools.GetHex(payload[0])));
                                }
                            }
                            break;
                        // Command bytes that match no case, including undefined values, print no
                        // parameters.
                        default:
                            break;
                    }
                }
                catch (Exception)
                {
                    //No point to do any more work here then.
                }
            }
            // Reached both after a normal parse and after a caught exception. In both cases the
            // caller gets whatever pairs were appended. A null payload returns an empty string
            // here.
            return sb.ToString();
        }

        /// <summary>
        /// Gives a short name for the frame's command byte. A payload that is only that same byte
        /// is read as a header type (ACK, NAK, CAN or another member). Any other payload is named
        /// as a two-digit hex value joined by a dash to the member name from enumType. When the
        /// name cannot be produced, the result falls back to the Tools.GetHex text.
        /// </summary>
        internal static string GetApplicationString(byte applicationByte, byte[] payload, Type enumType)
        {
            // This uses the same single-byte test as GetParameterString's early return, so both
            // methods agree on which frames are bare headers.
            if (payload != null && payload.Length == 1 && payload[0] == applicationByte)
            {
                // The three well-known header bytes get fixed labels that put the hex value in
                // front. Any other byte is printed by the enum's ToString, which gives the member
                // name, or the number if no member matches.
                HeaderTypes headerType = (HeaderTypes)applicationByte;
                switch (headerType)
                {
                    case HeaderTypes.Acknowledge:
                        return "06-Ack";
                    case HeaderTypes.NotAcknowledged:
                        return "15-Nak";
                    case HeaderTypes.Can:
                        return "18-Can";
                    default:
                        return headerType.ToString();
                }
            }
            else
            {
                // The hex text is kept as the result if enumType is null or if the name lookup
                // throws.
                String result = Tools.GetHex(applicationByte);
                try
                {
                    // Enum.GetName throws ArgumentException when enumType is not an enum, or when
                    // the enum's underlying type is not byte, because the value passed is a byte.
                    // In either case the hex fallback stands. For a value with no matching member,
                    // GetName returns null and the result becomes just the hex digits and a dash,
                    // for example "13-".
                    if (enumType != null)
                    {
                        // Parse the enum
                        result = String.Format("{0:X2}-{1}", applicationByte, Enum.GetName(enumType, applicationByte));
                    }
                }
                catch (ArgumentNullException)
                {
                    //Hard to believe this could be thrown with enumtype not null.
                }
                catch (ArgumentException)
                {
                    //Fall back to the hex value.
                }
                // This is either the hex fallback or the "XX-Name" form. Unlike the header branch,
                // this text never comes from HeaderTypes.
                return result;
            }
        }

        #endregion
    }
}
