using System;
using System.Text;

namespace Pridevex.ZWave.Communication
{
	/// <summary>
	/// Byte packet with a write cursor; only bytes before the cursor count for Length, GetPayload,
	/// ToString and equality.
	/// </summary>
	public class DataPacket
	{
		const int BUFFER_SIZE = 100;
		DateTime timestamp;
		byte[] buffer;
		int idx;
		byte sequenceNumber;

		public DataPacket()
		{
			idx = 0;
			buffer = new byte[BUFFER_SIZE];
		}
		
		/// <summary>
		/// Wraps the given array as-is, so the packet starts full and AddPayload fails unless the
		/// array has room past its end, which it never does.
		/// </summary>
		public DataPacket(byte[] payload)
		{
			// Payload must not be NULL
			if(payload == null)
				throw new ArgumentNullException("payload");
			
			buffer = payload;
			idx = payload.Length;	// One pass the last used byte of buffer array
		}
		
		public bool AddPayload(byte data)
		{
			// Returns false instead of throwing once the buffer is full; the default buffer holds
			// 100 bytes.
			if( idx > (buffer.Length - 1) )
				return false;

			buffer[idx++] = data;	// Write Data
			return true;
		}
		
		public bool AddPayload(byte[] payload)
		{
			// Payload must not be NULL
			if(payload == null)
			{
				throw new ArgumentNullException("payload");
			}

			// and the payload length must not exceed the buffer
			if( (idx + payload.Length) > buffer.Length )
			{
				return false;
			}			
			
			payload.CopyTo(buffer, idx);
			// Cast to byte truncates lengths above 255, but the buffer check above keeps the
			// length within the buffer size.
			idx += (byte)payload.Length;
			
			return true;
		}
      
		public byte[] GetPayload()
		{
			// Returns a copy trimmed to the cursor, so changing the result does not touch the
			// packet.
			byte[] ans = new byte[idx];
			Array.Copy(buffer,0,ans,0,idx);
			return ans;
		}

		public int Length
		{
			get { return idx; }
		}

		public byte SequenceNumber
		{
			get { return sequenceNumber; }
			set { sequenceNumber = value; }
		}
      
		public DateTime Timestamp
		{
			get	{ return timestamp; }
			set	{ timestamp = value; }
		}

		public override string ToString()
		{
			// Output is two hex digits and a space per byte, for example 01 A0 .
			StringBuilder s = new StringBuilder(BUFFER_SIZE);

			for (int i = 0; i < idx; i++)
			{
				s.Append(buffer[i].ToString("X2")); 
				s.Append(' '); 
			}

			return s.ToString();
		}

		#region Operator overloading
		/// <summary>
		/// Two null references are equal; a null and a packet are not.
		/// </summary>
		public static bool operator ==(DataPacket dp1, DataPacket dp2)
		{
			// Both must be non-null
			if ((object)dp1 == null || (object)dp2 == null) 
			{
				return (object)dp1 == (object)dp2;
			}
			// and have the same number of bytes
			if (dp1.Length != dp2.Length) 
			{
				return false;
			}
			// and have the same content
			for (int i = 0; i < dp1.Length; i++)
				if (dp1.buffer[i] != dp2.buffer[i]) 
				{
					return false;
				}
			return true;
		}

		public static bool operator !=(DataPacket dp1, DataPacket dp2)
		{
			return (dp1 == dp2) == false;		// Return not equal
		}

		public override bool Equals(object obj)
		{
			// A null argument fails the type test and returns false.
			if (!(obj is DataPacket)) 
			{
				return false;
			}
			return (this == (DataPacket)obj);	// Use operator==
		}

		public override int GetHashCode()
		{
			// Built from the bytes == compares, so equal packets hash alike.
			int hash = idx;
			for (int i = 0; i < idx; i++)
				hash = hash * 31 + buffer[i];
			return hash;
		}

		#endregion Operator overloading
	}
}
