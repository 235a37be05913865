using System;

namespace Pridevex.ZWave.Communication
{
	/// <summary>
	/// The byte stream to the Z-Wave controller (a serial port). FrameLayer reads it on its
	/// receive thread and writes frames, ACK and NAK through it.
	/// </summary>
	public interface ITransportLayer
	{
		/// <summary>
		/// Opens the connection named by connectionString, e.g. COM1, 115000, E81.
		/// </summary>
		void Open(string connectionString);

		/// <summary>
		/// Closes the connection; a Read that is waiting ends.
		/// </summary>
		void Close();

		/// <summary>
		/// Writes the buffer and returns the number of bytes written.
		/// </summary>
		int Write(byte[] buffer);

		/// <summary>
		/// Blocks until at least one byte has arrived, puts the bytes in buffer and returns their
		/// count.
		/// </summary>
		int Read(byte[] buffer);

		/// <summary>
		/// Bytes received and transmitted since Open.
		/// </summary>
		TransportStatistics GetStatistics();
	}

	/// <summary>
	/// Byte counters of a transport layer.
	/// </summary>
	public class TransportStatistics
	{
		public int ReceivedBytes;
		public int TransmittedBytes;
	}

	/// <summary>
	/// Exception thrown by a transport layer.
	/// </summary>
	public class ITransportLayerException : Exception
	{
		public ITransportLayerException(string describe) : base(describe) { }
		public ITransportLayerException(string describe, Exception innerException) : base(describe, innerException) { }
	}
}
