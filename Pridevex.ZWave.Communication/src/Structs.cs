/*
 * Defines two value types: a version string paired with a Library kind, and a set of integer
 * counters for link traffic that ToString turns into one line of text. Fields are internal, so
 * only code in this assembly can fill them.
 */
namespace Pridevex.ZWave.Communication
{
	#region Structs
	/// <summary>
	/// VersionInfoType
	/// </summary>
	public struct VersionInfoType
	{
		internal string ver;
		internal Library lib;
	}

	/// <summary>
	/// ZWStatistics
	/// </summary>
	public struct ZWStatistics
	{
		/// <summary>
		/// Every counter starts at zero in a default-constructed struct.
		/// </summary>
		internal int bytesTransmitted;
		internal int bytesReceived;
		internal int transmittedAcks;
		internal int transmittedNaks;
		internal int receivedAcks;
		internal int receivedNaks;
		internal int transmittedFrames;
		internal int receivedFrames;
		internal int retransmittedFrames;
		internal int droppedFrames;
		internal int transmittedPackets;
		internal int receivedPackets;
		internal int duplicatePackets;
		internal int asyncPackets;
		internal int receiveTimeouts;

		/// <summary>
		/// The counters as text, for a caller outside this assembly.
		/// </summary>
		public override string ToString()
		{
			// Invariant culture keeps the digits the same under any locale. Arguments are grouped
			// by topic rather than by field order, so {2} is transmittedFrames.
			return string.Format(System.Globalization.CultureInfo.InvariantCulture,
				"bytes tx {0} rx {1}; frames tx {2} rx {3} retransmitted {4} dropped {5}; ACK tx {6} rx {7}; NAK tx {8} rx {9}; " +
				"packets tx {10} rx {11} duplicate {12} async {13}; receive timeouts {14}",
				bytesTransmitted, bytesReceived, transmittedFrames, receivedFrames, retransmittedFrames, droppedFrames,
				transmittedAcks, receivedAcks, transmittedNaks, receivedNaks,
				transmittedPackets, receivedPackets, duplicatePackets, asyncPackets, receiveTimeouts);
		}
	}
	#endregion
}
