namespace Pridevex.ZWave.Communication
{
    /// <summary>
    /// Statistics for the Z-Wave framelayer object.
    /// </summary>
    public class FrameStatistics
    {
        /// <summary>
        /// The frame layer changes these counters under lock on the live object; readers should
        /// take a copy through the copy constructor.
        /// </summary>
        internal int transmittedAcks;      // Number of transmitted ACKs
        internal int transmittedNaks;      // Number of transmitted NAKs
        internal int receivedAcks;         // Number of received ACKs
        internal int receivedNaks;         // Number of received NAKs
        internal int transmittedFrames;    // Number of transmitted frames
        internal int receivedFrames;       // Number of received frames
        internal int retransmittedFrames;  // Number of retransmitted frames
        internal int droppedFrames;        // Number of dropped frames

        /// <summary>
        /// Create new FrameStatistics object.
        /// </summary>
        public FrameStatistics()
        {
        }

        /// <summary>
        /// Create new FrameStatistics object based on other FrameStatistics object.
        /// </summary>
        /// <param name="stats">FrameStatistics to copy.</param>
        /// <exception cref="System.ArgumentNullException">Throws ArgumentNullException.</exception>
        public FrameStatistics(FrameStatistics stats)
        {
            // Copying from null is an argument error, so callers never get back an all-zero
            // snapshot by mistake.
            if (stats == null)
            {
                throw new System.ArgumentNullException("stats");
            }
            // Every counter is copied here; a counter added to the class and left out of this list
            // always reads zero in snapshots.
            transmittedAcks = stats.transmittedAcks;
            transmittedNaks = stats.transmittedNaks;
            receivedAcks = stats.receivedAcks;
            receivedNaks = stats.receivedNaks;
            transmittedFrames = stats.transmittedFrames;
            receivedFrames = stats.receivedFrames;
            retransmittedFrames = stats.retransmittedFrames;
            droppedFrames = stats.droppedFrames;
        }
    }
}
