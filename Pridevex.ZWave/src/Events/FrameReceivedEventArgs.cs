/*
 * Packages a received frame for handlers: payload, ACK flag, command type and raw buffer. The
 * constructor leaves IsSubstituted false.
 */
using System;

namespace Pridevex.ZWave.Events
{
	public class FrameReceivedEventArgs : EventArgs
	{
		public byte[] Data;
		public bool IsACK;
		public byte CommandType;
		public byte[] FrameBuffer;
		public bool IsSubstituted;
		public FrameReceivedEventArgs(byte[] data, bool isAck, byte commandType, byte[] frameBuffer)
		{
			this.Data = data;
			this.IsACK = isAck;
			this.CommandType = commandType;
			this.FrameBuffer = frameBuffer;
		}
	}
}
