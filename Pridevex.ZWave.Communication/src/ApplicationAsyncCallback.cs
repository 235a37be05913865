/*
 * Defines the callback delegates and the event-argument classes that carry received packets and
 * node or controller events to handlers. Each argument class takes all its values in its
 * constructor and keeps them in private fields. Only getters are exposed, so a handler sees
 * exactly what the raiser passed in and cannot change it. The three delegates each pair a sender
 * object with the argument class for one packet kind: application, slave or unknown.
 */
using System;
using Pridevex.ZWave;

namespace Pridevex.ZWave.Communication
{
	#region Delegates for event handler for asynchronous callbacks from the framelayer.

	/// <summary>
	/// Holder delegate
	/// </summary>
	public delegate void ApplicationAsyncCallback(object obj, ApplicationCommandEventArgs args);

	/// <summary>
	/// Holder delegate
	/// </summary>
	public delegate void ApplicationSlaveAsyncCallback(object obj, ApplicationSlaveCommandEventArgs args);

	/// <summary>
	/// Holder delegate
	/// </summary>
	public delegate void UnknownAsyncCallback(object obj, UnknownCommandEventArgs args);

	#endregion // Event handler delegate

	#region args for our class

	/// <summary>
	/// Wraps the DataPacket handed to an ApplicationAsyncCallback handler; the constructor does no
	/// null check, so a null packet comes back unchanged from GetPacket.
	/// </summary>
	public class ApplicationCommandEventArgs : EventArgs 
	{
		private DataPacket packet;
		public ApplicationCommandEventArgs(DataPacket packet)
		{
			this.packet = packet;
		}

		/// <summary>
		/// Despite its method-like name this is a read-only property returning the packet given at
		/// construction.
		/// </summary>
		public DataPacket GetPacket
		{
			get
			{
				return this.packet;
			}
		}
	}

	/// <summary>
	/// This class is used as a argument to the event handler for events from 
	/// the session when a slave packet (control) is received
	/// </summary>
	public class ApplicationSlaveCommandEventArgs : EventArgs 
	{
		private DataPacket packet;
		public ApplicationSlaveCommandEventArgs(DataPacket packet)
		{
			this.packet = packet;
		}

		public DataPacket GetPacket
		{
			get
			{
				return this.packet;
			}
		}
	}

	/// <summary>
	/// This class is used as a argument to the event handler for events from the framelayer.
	/// </summary>
	public class UnknownCommandEventArgs : EventArgs 
	{
		private DataPacket packet;
		public UnknownCommandEventArgs(DataPacket packet)
		{
			this.packet = packet;
		}

		public DataPacket GetPacket
		{
			get
			{
				return this.packet;
			}
		}
	}

	/// <summary>
	/// Carries a node, a frame command type and a node status exactly as passed to the constructor;
	/// none of the three is checked.
	/// </summary>
	public class AddNodeEventArgs : EventArgs 
	{
		private NodeStatus nodeStatus;
		private Node node;
		private DataFrame.CommandType cmd;

		public AddNodeEventArgs(Node node, DataFrame.CommandType cmd, NodeStatus nodeStatus)
		{
			this.node = node;
			this.cmd = cmd;
			this.nodeStatus = nodeStatus;
		}

		public Node Node
		{
			get
			{
				return node;
			}
		}

		public DataFrame.CommandType Command
		{
			get
			{
				return cmd;
			}
		}

		public NodeStatus NodeStatus
		{
			get
			{
				return nodeStatus;
			}
		}
	}

	/// <summary>
	/// Same shape as AddNodeEventArgs but without a node status.
	/// </summary>
	public class RemoveNodeEventArgs : EventArgs 
	{
		private Node node;
		private DataFrame.CommandType cmd;

		public RemoveNodeEventArgs(Node node, DataFrame.CommandType cmd)
		{
			this.node = node;
			this.cmd = cmd;
		}

		public Node Node
		{
			get
			{
				return node;
			}
		}

		public DataFrame.CommandType Command
		{
			get
			{
				return cmd;
			}
		}
	}

	public class RequestNodeInfoEventArgs : EventArgs 
	{
		private Node node;

		public RequestNodeInfoEventArgs(Node node)
		{
			this.node = node;
		}

		public Node Node
		{
			get
			{
				return node;
			}
		}
	}

	/// <summary>
	/// Holds two raw bytes, status and id, returned unchanged; what they mean is decided by the
	/// code that raises the event, not here.
	/// </summary>
	public class UpdateEventArgs : EventArgs 
	{
		private byte status;
		private byte id;

		public UpdateEventArgs(byte status, byte id)
		{
			this.status = status;
			this.id = id;
		}

		public byte Status 
		{
			get
			{
				return status;
			}
		}

		public byte Id
		{
			get
			{
				return id;
			}
		}
	}

	/// <summary>
	/// Pairs a raw status byte with a boolean result; both are fixed once constructed.
	/// </summary>
	public class NodeFailedEventArgs : EventArgs 
	{
		private byte status;
		private bool returnValue;

		public NodeFailedEventArgs(byte status, bool returnValue)
		{
			this.status = status;
			this.returnValue = returnValue;
		}

		public byte Status
		{
			get
			{
				return status;
			}
		}

		public bool ReturnValue
		{
			get
			{
				return returnValue;
			}
		}
	}

	/// <summary>
	/// Carries a status byte plus two ids, the original one and the new one, both passed in as
	/// given.
	/// </summary>
	public class SlaveEventArgs : EventArgs 
	{
		private byte status;
		private byte orgId;
		private byte newId;

		public SlaveEventArgs(byte status, byte orgId, byte newId)
		{
			this.status = status;
			this.orgId = orgId;
			this.newId = newId;
		}

		public byte Status 
		{
			get
			{
				return status;
			}
		}

		public byte OriginalId
		{
			get
			{
				return orgId;
			}
		}

		public byte NewId
		{
			get
			{
				return newId;
			}
		}
	}

	/// <summary>
	/// GetCommand and GetState are properties despite their names; every value is stored as given
	/// with no range check.
	/// </summary>
	public class TestEventArgs : EventArgs 
	{
		private byte testCommand;

		private byte state;

		private byte nodeId;

		private byte status;

		private uint testCounter;

		public TestEventArgs(byte testCommand, byte state, byte nodeId, byte status, uint testCounter) 
		{
			this.testCommand = testCommand;
			this.state = state;
			this.nodeId = nodeId;
			this.status = status;
			this.testCounter = testCounter;
		}

		public byte GetCommand 
		{
			get
			{
				return this.testCommand;
			}
		}

		public byte GetState
		{
			get
			{
				return this.state;
			}
		}

		public byte NodeId 
		{
			get
			{
				return this.nodeId;
			}
		}

		public byte Status 
		{
			get
			{
				return this.status;
			}
		}
	}

	#endregion // args for our class
}
