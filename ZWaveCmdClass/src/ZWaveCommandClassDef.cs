/*
 * Enums giving names to Z-Wave command class bytes and to the protocol-class command bytes, so
 * these values can be used as typed constants instead of raw numbers.
 */
namespace ZWaveCmdClass
{
	public enum ZWaveCmdClsType
	{
		ZW_CLASS_PROTOCOL = 0x01,
		ZW_CLASS_APPL = 0x20,
		ZW_CLASS_NONE = 0xFF
	}

	/// <summary>
	/// PROTOCOL-CLASS-COMMAND
	/// </summary>
	public enum ZWaveProtocolCmd
	{
		/// <summary>
		/// Command values run without gaps from 0x00 to 0x1a; the three-digit forms such as 0x010
		/// are still plain hex, so 0x010 is 16.
		/// </summary>
		ZWAVE_CMD_NOP = 0x00,
		ZWAVE_CMD_NODE_INFO = 0x01,
		ZWAVE_CMD_REQUEST_NODE_INFO = 0x02,
		ZWAVE_CMD_ASSIGN_IDS = 0x03,
		ZWAVE_CMD_FIND_NODES_IN_RANGE = 0x04,
		ZWAVE_CMD_GET_NODES_IN_RANGE = 0x05,
		ZWAVE_CMD_RANGE_INFO = 0x06,
		ZWAVE_CMD_CMD_COMPLETE = 0x07,
		ZWAVE_CMD_TRANSFER_PRESENTATION = 0x08,
		ZWAVE_CMD_TRANSFER_NODE_INFO = 0x09,
		ZWAVE_CMD_TRANSFER_RANGE_INFO = 0x0a,
		ZWAVE_CMD_TRANSFER_END = 0x0b,
		ZWAVE_CMD_ASSIGN_RETURN_ROUTE = 0x0c,
		ZWAVE_CMD_NEW_NODE_REGISTERED = 0x0d,
		ZWAVE_CMD_NEW_RANGE_REGISTERED = 0x0e,
		ZWAVE_CMD_TRANSFER_NEW_PRIMARY_COMPLETE = 0x0f,
		ZWAVE_CMD_AUTOMATIC_CONTROLLER_UPDATE_START = 0x010,
		ZWAVE_CMD_SUC_NODE_ID = 0x011,
		ZWAVE_CMD_SET_SUC = 0x012,
		ZWAVE_CMD_SET_SUC_ACK = 0x013,
		ZWAVE_CMD_ASSIGN_SUC_RETURN_ROUTE = 0x014,
		ZWAVE_CMD_STATIC_ROUTE_REQUEST = 0x015,
		ZWAVE_CMD_LOST = 0x016,
		ZWAVE_CMD_ACCEPT_LOST = 0x017,
		ZWAVE_CMD_NOP_POWER = 0x018,
		ZWAVE_CMD_RESERVE_NODE_IDS = 0x019,
		ZWAVE_CMD_RESERVED_IDS = 0x01a
	}

	public enum ZWaveProtocolCmdClass
	{
		ZWAVE_CMD_CLASS_PROTOCOL = 0x01,
		/// <summary>
		/// MIN and MAX mark the application class range 0x20 to 0xff; the MAX value equals
		/// ZW_CLASS_NONE.
		/// </summary>
		ZWAVE_CMD_CLASS_APPL_MIN = 0x20,
		ZWAVE_CMD_CLASS_APPL_MAX = 0xff
	}
}
