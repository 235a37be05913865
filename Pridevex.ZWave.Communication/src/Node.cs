using System;

namespace Pridevex.ZWave.Communication
{
	/// <summary>
	/// Class for holding information about a node.
	/// </summary>
	public class Node
	{

		// Masks for the node info frame... 
		private const byte LISTENING_SUPPORT	= 0x80;    // Node is listening

		// Variables
		private byte id;           // Node Id
		/// <summary>
		/// Bit 0x80 of this byte is the listening flag read by IsNodeListening.
		/// </summary>
		private byte capability;   // Node capability
		private byte security;     // Node security
		private byte reserved;     // Reserved byte
		private byte basic;        // Node type (basic)
		private byte generic;      // Node Type (generic)
		private byte specific;     // Node Type (specific)

		/// <summary>
		/// Only the nine-argument constructor and the IsVirtual setter change this flag; otherwise
		/// it stays false.
		/// </summary>
		private bool isVirtual = false; // Node is a virtual node

		private byte[] cmdClasses = null; // Node supported command classes

		/// <summary>
		/// Constructor for a real node, without supported command classes
		/// </summary>
		/// <param name="id">Node Id</param>
		/// <param name="capability">Node capability</param>
		/// <param name="security">Node security</param>
		/// <param name="reserved">Reserved byte</param>
		/// <param name="basic">Node type (basic)</param>
		/// <param name="generic">Node Type (generic)</param>
		/// <param name="specific">Node Type (specific)</param>
		public Node(byte id, byte capability, byte security, byte reserved, byte basic,	byte generic, byte specific) :
			this(id, capability, security, reserved, basic, generic, specific,null)
		{
		}

		/// <summary>
		/// Constructor for a real node.
		/// </summary>
		/// <param name="id">Node Id</param>
		/// <param name="capability">Node capability</param>
		/// <param name="security">Node security</param>
		/// <param name="reserved">Reserved byte</param>
		/// <param name="basic">Node type (basic)</param>
		/// <param name="generic">Node Type (generic)</param>
		/// <param name="specific">Node Type (specific)</param>
		/// <param name="cmdCl">Node supported command classes</param>
		public Node(byte id, byte capability, byte security, byte reserved, byte basic, 
			byte generic, byte specific, byte[] cmdCl) 
		{ 

			this.id = id;
			this.capability = capability;
			this.security = security;
			this.reserved = reserved;
			this.basic = basic;
			this.generic = generic;
			this.specific = specific;
			// A null list of command classes is kept as null, not turned into an empty array.
			if (cmdCl != null)
			{
				// The array is copied, so later changes to the caller's array do not affect this
				// node.
				cmdClasses = new byte[cmdCl.Length];
				cmdCl.CopyTo(cmdClasses, 0);
			}
		}

		/// <summary>
		/// Constructor for a real or virtual node.
		/// </summary>
		/// <param name="id">Node Id</param>
		/// <param name="capability">Node capability</param>
		/// <param name="security">Node security</param>
		/// <param name="reserved">Reserved byte</param>
		/// <param name="basic">Node type (basic)</param>
		/// <param name="generic">Node Type (generic)</param>
		/// <param name="specific">Node Type (specific)</param>
		/// <param name="cmdCl">Node supported command classes</param>
		/// <param name="isVirtual">Node is virtual or real</param>
		public Node(byte id, byte capability, byte security, byte reserved, byte basic, 
			byte generic, byte specific, byte[] cmdCl, bool isVirtual) 
		{ 

			this.id = id;
			this.capability = capability;
			this.security = security;
			this.reserved = reserved;
			this.basic = basic;
			this.generic = generic;
			this.specific = specific;
			this.isVirtual = isVirtual;
			// A null list of command classes is kept as null, not turned into an empty array.
			if (cmdCl != null)
			{
				cmdClasses = new byte[cmdCl.Length];
				cmdCl.CopyTo(cmdClasses, 0);
			}
		}

		/// <summary>
		/// Returns state of energy saving listener.
		/// </summary>
		/// <returns>See summary</returns>
		public bool IsNodeListening()
		{
			// Only the 0x80 bit counts: a capability of 0x80 or 0xFF gives true, and 0x7F gives
			// false.
			return (capability & LISTENING_SUPPORT) != 0;
		}

		/// <summary>
		/// Returns or sets if node is real or a virtual node.
		/// </summary>
		/// <returns>See summary</returns>
		public bool IsVirtual
		{
			get
			{
				return isVirtual;
			}
			set
			{
				isVirtual = value;
			}
		}

		/// <summary>
		/// String representation of the node
		/// </summary>
		/// <returns>String representation</returns>
		public override string ToString() 
		{
			// The string leaves out the generic and specific types and the command classes.
			return "Node. Id: " + id + " Type: " + basic + " Cap: " + capability + " Sec: " 
				+ security + " Res: " + reserved;
		}

		/// <summary>
		/// Returns Id of node.
		/// </summary>
		/// <returns>Returns value</returns>
		public byte Id
		{
			get
			{
				return id;
			}
		}

		/// <summary>
		/// Gets or sets value for capability.
		/// </summary>
		public byte Capability
		{
			get
			{
				return capability;
			}
			set
			{
				capability = value;
			}
		}

		/// <summary>
		/// Gets or sets value for security.
		/// </summary>
		public byte Security
		{
			get
			{
				return security;
			}
			set
			{
				security = value;
			}
		}

		/// <summary>
		/// Gets or sets value for reserved.
		/// </summary>
		public byte Reserved
		{
			get
			{
				return reserved;
			}
			set
			{
				reserved = value;
			}
		}

		/// <summary>
		/// Gets or sets value for basic device class.
		/// </summary>
		public byte Basic
		{
			get
			{
				return basic;
			}
			set
			{
				basic = value;
			}
		}

		/// <summary>
		/// Gets or sets value for generic device class.
		/// </summary>
		public byte Generic
		{
			get
			{
				return generic;
			}
			set
			{
				generic = value;
			}
		}

		/// <summary>
		/// Gets or sets value for specific device class.
		/// </summary>
		public byte Specific
		{
			get
			{
				return specific;
			}
			set
			{
				specific = value;
			}
		}

		/// <summary>
		/// Gets or sets value for supported command classes.
		/// </summary>
		public byte[] SupportedCmdClasses
		{
			// Unlike the constructors, this returns and stores the array as given, so the caller
			// and the node share one array.
			get
			{
				return cmdClasses;
			}
			set
			{
				cmdClasses = value;
			}
		}
	}
}
