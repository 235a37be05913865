using System;
using System.IO.Ports;
using Pridevex.ZWave.Communication;

namespace Pridevex.ZWave.SerialPortTransport
{
	/// <summary>
	/// The serial-port transport: the line to the Z-Wave controller. The connection string is the
	/// port name alone ("/dev/ttyUSB0", "COM1") or "port, baud, E81" (parity letter N, E, O, M or
	/// S, data bits, stop bits); missing parts take the Serial API's 115200, N, 8, 1.
	/// </summary>
	public class TransportLayer : ITransportLayer
	{
		/// <summary>
		/// How long one wait for bytes lasts before Read looks again whether the port was closed.
		/// </summary>
		private const int READ_POLL_TIME = 100;

		private SerialPort port;
		private volatile bool open;
		private TransportStatistics stats = new TransportStatistics();

		public void Open(string connectionString)
		{
			if (connectionString == null)
				throw new ArgumentNullException("connectionString");

			string[] parts = connectionString.Split(',');
			string name = parts[0].Trim();
			int baudRate = 115200;
			Parity parity = Parity.None;
			int dataBits = 8;
			StopBits stopBits = StopBits.One;
			try
			{
				if (parts.Length > 1)
					baudRate = int.Parse(parts[1].Trim());
				if (parts.Length > 2)
				{
					string frame = parts[2].Trim().ToUpperInvariant();
					parity = ParseParity(frame[0]);
					if (frame.Length > 1)
						dataBits = frame[1] - '0';
					if (frame.Length > 2)
						stopBits = frame[2] == '2' ? StopBits.Two : StopBits.One;
				}

				port = new SerialPort(name, baudRate, parity, dataBits, stopBits);
				port.ReadTimeout = READ_POLL_TIME;
				port.Open();
			}
			catch (Exception e)
			{
				throw new ITransportLayerException("Cannot open " + connectionString + ": " + e.Message, e);
			}
			stats = new TransportStatistics();
			open = true;
		}

		private static Parity ParseParity(char letter)
		{
			switch (letter)
			{
				case 'N': return Parity.None;
				case 'E': return Parity.Even;
				case 'O': return Parity.Odd;
				case 'M': return Parity.Mark;
				case 'S': return Parity.Space;
				default: throw new FormatException("Unknown parity " + letter);
			}
		}

		public void Close()
		{
			open = false;
			if (port != null)
				port.Close();
		}

		public int Write(byte[] buffer)
		{
			try
			{
				port.Write(buffer, 0, buffer.Length);
			}
			catch (Exception e)
			{
				throw new ITransportLayerException("Write failed: " + e.Message, e);
			}
			lock (stats)
				stats.TransmittedBytes += buffer.Length;
			return buffer.Length;
		}

		/// <summary>
		/// Waits until at least one byte has arrived; returns 0 once the port is closed.
		/// </summary>
		public int Read(byte[] buffer)
		{
			while (open)
			{
				try
				{
					int count = port.Read(buffer, 0, buffer.Length);
					lock (stats)
						stats.ReceivedBytes += count;
					return count;
				}
				catch (TimeoutException)
				{
				}
				catch (Exception)
				{
					if (open)
						throw;
				}
			}
			return 0;
		}

		public TransportStatistics GetStatistics()
		{
			lock (stats)
			{
				TransportStatistics copy = new TransportStatistics();
				copy.ReceivedBytes = stats.ReceivedBytes;
				copy.TransmittedBytes = stats.TransmittedBytes;
				return copy;
			}
		}
	}
}
