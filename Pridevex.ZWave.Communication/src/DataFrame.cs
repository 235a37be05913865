#region Using Statements
using System;
using System.Text;
#endregion

namespace Pridevex.ZWave.Communication
{
    /// <summary>
    /// Class pertaining to a Z-Wave frame
    /// </summary>
    public class DataFrame
    {
        /// <summary>
        /// Type of a Z-Wave frame
        /// </summary>
        public enum FrameType
        {
            /// <summary>
            /// Request
            /// </summary>
            Request = 0x00,

            /// <summary>
            /// Response
            /// </summary>
            Response = 0x01
        };

        /// <summary>
        /// Type of Z-Wave API commands
        /// </summary>
        public enum CommandType
        {
            /// <summary>
            /// Each command is written to the frame as a single byte, so values must stay within
            /// 0x00 to 0xFF.
            /// </summary>
            None = 0x00,
            CmdSerialApiGetInitData = 0x02,
            CmdSerialApiApplNodeInformation = 0x03,
            CmdApplicationCommandHandler = 0x04,
            CmdZWaveGetControllerCapabilities = 0x05,
            CmdSerialApiSetTimeouts = 0x06,
            CmdSerialApiGetCapabilities = 0x07,
            CmdSerialApiSoftReset = 0x08,
            CmdZWaveSetRFReceiveMode = 0x10,
            CmdZWaveSetSleepMode = 0x11,
            CmdZWaveSendNodeInformation = 0x12,
            CmdZWaveSendData = 0x13,
            CmdZWaveSendDataMulti = 0x14,
            CmdZWaveGetVersion = 0x15,
            CmdZWaveSendDataAbort = 0x16,
            CmdZWaveRFPowerLevelSet = 0x17,
            CmdZWaveSendDataMeta = 0x18,
            CmdZWaveSendDataMR = 0x19,
            CmdZWaveSendDataMetaMR = 0x1A,
            CmdZWaveSetRoutingInfo = 0x1B,
            CmdZWaveGetRandom = 0x1C,
            CmdMemoryGetId = 0x20,
            CmdMemoryGetByte = 0x21,
            CmdMemoryPutByte = 0x22,
            CmdMemoryGetBuffer = 0x23,
            CmdMemoryPutBuffer = 0x24,
            CmdClockSet = 0x30,
            CmdClockGet = 0x31,
            CmdClockCompare = 0x32,
            CmdRtcTimerCreate = 0x33,
            CmdRtcTimerRead = 0x34,
            CmdRtcTimerDelete = 0x35,
            CmdRtcTimerCall = 0x36,
            CmdZWaveGetNodeProtocolInfo = 0x41,
            CmdZWaveSetDefault = 0x42,
            CmdZWaveReplicationCommandComplete = 0x44,
            CmdZWaveReplicationSendData = 0x45,
            CmdZWaveAssignReturnRoute = 0x46,
            CmdZWaveDeleteReturnRoute = 0x47,
            CmdZWaveRequestNodeNeighborUpdate = 0x48,
            CmdApplicationControllerUpdate = 0x49,
            CmdZWaveAddNodeToNetwork = 0x4A,
            CmdZWaveRemoveNodeFromNetwork = 0x4B,
            CmdZWaveCreateNewPrimary = 0x4C,
            CmdZWaveControllerChange = 0x4D,
            CmdZWaveRequestNodeNeighborUpdateMR = 0x4E,
            CmdZWaveAssignReturnRouteMR = 0x4F,
            CmdZWaveSetLearnMode = 0x50,
            CmdZWaveAssignSucReturnRoute = 0x51,
            CmdZWaveEnableSuc = 0x52,
            CmdZWaveRequestNetworkUpdate = 0x53,
            CmdZWaveSetSucNodeId = 0x54,
            CmdZWaveDeleteSucReturnRoute = 0x55,
            CmdZWaveGetSucNodeId = 0x56,
            CmdZWaveSendSucId = 0x57,
            CmdZWaveAssignSucReturnRouteMR = 0x58,
            CmdZWaveRediscoveryNeeded = 0x59,
            CmdZWaveRequestNodeInfo = 0x60,
            CmdZWaveRemoveFailedNodeId = 0x61,
            CmdZWaveIsFailedNode = 0x62,
            CmdZWaveReplaceFailedNode = 0x63,
            CmdTimerStart = 0x70,
            CmdTimerRestart = 0x71,
            CmdTimerCancel = 0x72,
            CmdTimerCall = 0x73,
            CmdGetRoutingTableLine = 0x80,
            CmdGetTXCounter = 0x81,
            CmdResetTXCounter = 0x82,
            CmdStoreNodeInfo = 0x83,
            CmdStoreHomeId = 0x84,
            CmdLockRouteResponse = 0x90,
            CmdZWaveSendDataRouteDemo = 0x91,
            CmdSerialApiTest = 0x95,
            CmdSerialApiSlaveNodeInfo = 0xA0,
            CmdApplicationSlaveCommandHandler = 0xA1,
            CmdZWaveSendSlaveNodeInfo = 0xA2,
            CmdZWaveSendSlaveData = 0xA3,
            CmdZWaveSetSlaveLearnMode = 0xA4,
            CmdZWaveGetVirtualNodes = 0xA5,
            CmdZWaveIsVirtualNode = 0xA6,
            CmdZWaveReservedSSD = 0xA7,
            CmdApplicationCommandHandler_Bridge = 0xA8,
            CmdZWaveSendTestFrame = 0xBE,
            CmdZWaveSetPromiscuousMode = 0xD0,
            CmdZWaveNVM_ext_read_long_byte = 0x2C,
            CmdZWaveNVM_ext_write_long_byte = 0x2D,
            CmdZWaveNVM_ext_read_long_buffer = 0x2A,
            CmdZWaveNVM_ext_write_long_buffer = 0x2B,
            CmdZWaveNVM_GetManufacture = 0x29,

            CmdZWaveSet_Config = 0xF2,
            CmdZWaveGet_Config = 0xF3,
        }

        /// <summary>
        /// Type of ACK reply frames
        /// </summary>
        public enum HeaderType
        {
            /// <summary>
            /// These are the single bytes that can start a transmission. Only StartOfFrame begins a
            /// full data frame, and it is the header written by GetFrameBuffer.
            /// </summary>
            Unknown = 0x00,
            StartOfFrame = 0x01,
            Acknowledge = 0x06,
            NotAcknowledged = 0x15,
            Can = 0x18
        };

        #region Constants

        /// <summary>
        /// This is the default payload capacity used by the parameterless constructor.
        /// </summary>
        private const int BUFFER_SIZE = 100;

        /// <summary>
        /// These offsets match the byte layout that GetFrameBuffer writes: header, length, type,
        /// command, then the payload.
        /// </summary>
        private const int IDX_HEADER = 0;
        private const int IDX_LENGTH = 1;
        private const int IDX_TYPE = 2;
        private const int IDX_CMD = 3;
        private const int IDX_DATA = 4;

        #endregion Constants

        #region Variables

        private byte[] payloadBuffer;
        /// <summary>
        /// This counts the payload bytes added so far and is also the next write position. Being a
        /// byte, it limits the payload to 255 bytes.
        /// </summary>
        private byte payloadIdx;
        private readonly DateTime timestamp;
        private FrameType type;
        private CommandType cmd;

        /// <summary>
        /// Selects the command output branch of <see cref="ToString"/>.
        /// </summary>
        public bool ToStringShowCmdAsEnum = true;

        #endregion Variables

        #region Constructors (2)

        /// <summary>
        /// Initializes a new instance of the <see cref="DataFrame" /> class.
        /// </summary>
        public DataFrame()
        {
            // The timestamp records when the frame object was created, not when it was sent or
            // received.
            this.timestamp = DateTime.Now;
            this.payloadBuffer = new byte[BUFFER_SIZE];
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="DataFrame" /> class.
        /// </summary>
        /// <param name="payloadSize">Size of the payload.</param>
        public DataFrame(byte payloadSize)
        {
            this.timestamp = DateTime.Now;
            this.payloadBuffer = new byte[payloadSize];
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Gets or sets the command.
        /// </summary>
        /// <value>The command.</value>
        public CommandType Command
        {
            get
            {
                return cmd;
            }
            set
            {
                cmd = value;
            }
        }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>The type.</value>
        public FrameType Type
        {
            get
            {
                return type;
            }
            set
            {
                type = value;
            }
        }

        /// <summary>
        /// Gets the timestamp.
        /// </summary>
        /// <value>The timestamp.</value>
        public DateTime Timestamp
        {
            get
            {
                return this.timestamp;
            }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Adds the payload.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        public bool AddPayload(byte data)
        {
            // The write position equals the count of bytes added so far. Once it reaches the
            // buffer length, the byte is refused. A frame built with payload size 0 refuses every
            // byte.
            if (this.payloadIdx > this.payloadBuffer.Length - 1)
                return false;

            this.payloadBuffer[payloadIdx++] = data;
            return true;
        }

        /// <summary>
        /// Adds the payload.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <returns></returns>
        public bool AddPayload(byte[] data)
        {
            if (data == null)
            {
                throw new System.ArgumentNullException("data");
            }

            // The whole array is added or nothing is. When it does not fit, the payload is left
            // unchanged and false is returned. An empty array adds nothing and returns true.
            if (this.payloadIdx + data.Length > this.payloadBuffer.Length)
                return false;

            data.CopyTo(this.payloadBuffer, this.payloadIdx);
            this.payloadIdx += (byte)data.Length;

            return true;
        }

        /// <summary>
        /// Calculates the checksum.
        /// </summary>
        /// <returns></returns>
        private byte calculateChecksum()
        {
            // The checksum starts from 0xFF and XORs the length byte, the frame type, the command
            // and every payload byte. The start-of-frame byte is not included. For example, a
            // Request (0x00) with command 0x15 and no payload gives 0xFF ^ 0x03 ^ 0x00 ^ 0x15 =
            // 0xE9.
            byte sum = 0xff;

            // This must use the same length formula as the length byte in GetFrameBuffer and
            // ToString, or sent frames will carry a checksum the receiver rejects.
            sum ^= (byte)(this.payloadIdx + 3);
            sum ^= (byte)type;
            sum ^= (byte)cmd;

            for (int i = 0; i < this.payloadIdx; i++)
                sum ^= this.payloadBuffer[i];

            return sum;
        }

        /// <summary>
        /// Gets the frame buffer.
        /// </summary>
        /// <returns></returns>
        public byte[] GetFrameBuffer()
        {
            // The frame is the payload plus five fixed bytes: header, length, type, command and
            // the trailing checksum.
            byte[] buffer = new byte[payloadIdx + 5];

            buffer[IDX_HEADER] = (byte)HeaderType.StartOfFrame;
            // The length counts type, command, payload and checksum but not the start-of-frame
            // byte or itself. Three payload bytes give 0x06 here and an 8-byte frame in total.
            buffer[IDX_LENGTH] = (byte)(this.payloadIdx + 3);
            buffer[IDX_TYPE] = (byte)type;
            buffer[IDX_CMD] = (byte)cmd;

            Array.Copy(this.payloadBuffer, 0, buffer, IDX_DATA, this.payloadIdx);   // Copy payload buffer to frame buffer

            // Add checksum to buffer
            buffer[buffer.Length - 1] = calculateChecksum();

            return buffer;
        }

        /// <summary>
        /// Gets the payload buffer.
        /// </summary>
        /// <returns></returns>
        public byte[] GetPayloadBuffer()
        {
            // This returns the backing array itself at its full capacity, not just the filled
            // part. Bytes past the added count are unused, and changes made through the array
            // change this frame.
            return payloadBuffer;
        }

        /// <summary>
        /// Determines whether the specified <see cref="T:System.Object"/> is equal to the current <see cref="DataFrame"/>.
        /// </summary>
        /// <param name="obj">The <see cref="T:System.Object"/> to compare with the current <see cref="DataFrame"/>.</param>
        /// <returns>
        /// 	<c>true</c> if the specified <see cref="T:System.Object"/> is equal to the current <see cref="T:System.Object"/>; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            // Equality is delegated to the == operator, so it follows the same rules: type,
            // command and filled payload.
            if (!(obj is DataFrame))
                return false;

            return (this == (DataFrame)obj);
        }

        /// <summary>
        /// Hash function.
        /// </summary>
        /// <returns>
        /// A hash code for the current <see cref="T:System.Object"/>.
        /// </returns>
        public override int GetHashCode()
        {
            // Built from what == compares, so equal frames hash alike.
            int hash = ((byte)type << 8) | (byte)cmd;
            for (int i = 0; i < this.payloadIdx; i++)
                hash = hash * 31 + this.payloadBuffer[i];
            return hash;
        }

        /// <summary>
        /// Determines whether [is checksum valid] the specified checksum.
        /// </summary>
        /// <param name="checksum">The checksum.</param>
        /// <returns>
        /// 	<c>true</c> if [is checksum valid] the specified checksum; otherwise, <c>false</c>.
        /// </returns>
        public bool IsChecksumValid(byte checksum)
        {
            // The checksum is recomputed from the current type, command and payload, so it only
            // matches a received one after every payload byte has been added.
            return (this.calculateChecksum() == checksum);
        }

        /// <summary>
        /// Determines whether [is payload full].
        /// </summary>
        /// <returns>
        /// 	<c>true</c> if [is payload full]; otherwise, <c>false</c>.
        /// </returns>
        public bool IsPayloadFull()
        {
            // The payload is full when the count of added bytes has reached the buffer capacity.
            // This is the same test AddPayload(byte) uses to refuse a byte.
            return (this.payloadIdx > this.payloadBuffer.Length - 1);
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String"/> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            // The output mirrors GetFrameBuffer byte for byte, as space-separated two-digit hex
            // with the checksum last.
            StringBuilder dbgOut = new StringBuilder(BUFFER_SIZE);

            dbgOut.Append(((byte)HeaderType.StartOfFrame).ToString("X2"));
            dbgOut.Append(' ');
            dbgOut.Append(((byte)(payloadIdx + 3)).ToString("X2"));
            dbgOut.Append(' ');
            dbgOut.Append(((byte)type).ToString("X2"));
            dbgOut.Append(' ');
            if (this.ToStringShowCmdAsEnum)
            {
                dbgOut.Append(((byte)cmd).ToString("X2"));
            }
            else
            {
                dbgOut.Append(  ((byte)cmd).ToString("X2"));
            }
            dbgOut.Append(' ');

            for (int i = 0; i < payloadIdx; i++)
            {
                dbgOut.Append(payloadBuffer[i].ToString("X2"));
                dbgOut.Append(' ');
            }

            // The checksum is computed fresh, so the printed frame always reflects the current
            // payload.
            dbgOut.Append(calculateChecksum().ToString("X2"));

            return dbgOut.ToString();
        }

        #endregion Methods

        #region Implement Operator Overloading (2)

        /// <summary>
        /// Implements the operator ==.
        /// </summary>
        /// <param name="df1">The df1.</param>
        /// <param name="df2">The df2.</param>
        /// <returns>The result of the operator.</returns>
        public static bool operator ==(DataFrame df1, DataFrame df2)
        {
            // Both operands are cast to Object so that the null tests do not call this operator
            // again and recurse. Two nulls are equal; a null and a frame are not.
            if (((Object)df1) == null || ((Object)df2) == null)
                return ((Object)df1) == ((Object)df2);

            if (df1.Type != df2.Type)
                return false;

            if (df1.Command != df2.Command)
                return false;

            // Only type, command and the filled part of the payload take part in the comparison.
            // The timestamp and the unused capacity are ignored, so frames built at different
            // times or with different buffer sizes can be equal.
            if (df1.payloadIdx != df2.payloadIdx)
                return false;

            for (int i = 0; i < df1.payloadIdx; i++)
                if (df1.payloadBuffer[i] != df2.payloadBuffer[i])
                    return false;

            return true;
        }

        /// <summary>
        /// Implements the operator !=.
        /// </summary>
        /// <param name="df1">The df1.</param>
        /// <param name="df2">The df2.</param>
        /// <returns>The result of the operator.</returns>
        public static bool operator !=(DataFrame df1, DataFrame df2)
        {
            return !(df1 == df2);
        }

        #endregion
    }
}
