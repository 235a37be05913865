/*
 * Declares the exception the frame layer throws; its Write wraps transport-layer failures in it,
 * keeping the original as the inner exception.
 */
using System;

namespace Pridevex.ZWave.Communication
{
	/// <summary>
	/// Exception thrown by the framelayer
	/// </summary>
	public class FrameLayerException : System.Exception
	{
		public FrameLayerException() { }
		public FrameLayerException(string describe) : base(describe) { }
		public FrameLayerException(string describe, System.Exception innerException) : base(describe, innerException) { }
	}
}
