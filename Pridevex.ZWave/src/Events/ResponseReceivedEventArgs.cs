/*
 * Packages a received response for handlers, like the frame arguments but without an ACK flag, and
 * with IsSubstituted set by the constructor.
 */
using System;

namespace Pridevex.ZWave.Events
{
	public class ResponseReceivedEventArgs : EventArgs
	{
		public byte[] Data;
		public byte CommandType;
		public byte[] FrameBuffer;
		public bool IsSubstituted;

		public ResponseReceivedEventArgs(byte[] data, byte commandType, byte[] frameBuffer, bool isSubstituted)
		{
			this.Data = data;
			this.CommandType = commandType;
			this.FrameBuffer = frameBuffer;
			this.IsSubstituted = isSubstituted;
		}
	}
}
