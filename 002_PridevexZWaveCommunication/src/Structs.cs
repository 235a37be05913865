namespace Pridevex.ZWave.Communication
{
	#region Structs
	/// <summary>
	/// VersionInfoType
	/// </summary>
	public struct VersionInfoType
	{
		/// <summary>
		/// Fields are internal, so only this assembly fills or reads them.
		/// </summary>
		internal string ver;
		internal Library lib;
	}

	/// <summary>
	/// ZWStatistics
	/// </summary>
	public struct ZWStatistics
	{
		/// <summary>
		/// Plain ints counted by the layers; they are not guarded for overflow or concurrent
		/// updates.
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
	}
	#endregion
}
