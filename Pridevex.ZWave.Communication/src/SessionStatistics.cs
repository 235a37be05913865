namespace Pridevex.ZWave.Communication
{
    /// <summary>
    /// Statistics for the Z-Wave session object
    /// 
    /// These statistics are useful for debugging and monitoring. 
    /// On an UNIX inspired OS like Linux, there is plenty implementation of 
    /// signal generators. However, if your only method of output is a serial 
    /// port (VT100) you will soon find out that READING THE OUTPUT ON YOU SCREEN
    /// IS AWFULLY SLOW. Consider that you can have hundreds of messages per 
    /// seconds in the Z-Wave network. Terminal I/O is a FAR by far the 
    /// most expensive way of debugging.
    /// </summary>
    public class SessionStatistics
    {
        /// <summary>
        /// These counters are plain ints, so each one wraps to a negative value after int.MaxValue
        /// increments.
        /// </summary>
        internal int transmittedPackets; // Number of transmitted packets
        internal int receivedPackets;    // Number of received packets
        internal int duplicatePackets;   // Number of duplicate packets
        internal int asyncPackets;       // Number of asynchronous data packets received
        internal int receiveTimeouts;    // Number of receive timeouts

        /// <summary>
        /// Create new SessionStatistic object.
        /// </summary>
        public SessionStatistics()
        {
        }

        /// <summary>
        /// Create new SessionStatistic object based on other SessionStatistics object.
        /// </summary>
        /// <param name="stats">SessionStatistics to copy.</param>
        /// <exception cref="System.ArgumentNullException">Throws ArgumentNullException.</exception>
        public SessionStatistics(SessionStatistics stats)
        {
            // Copying from null is an argument error, so callers never get back an all-zero
            // snapshot by mistake.
            if (stats == null)
            {
                throw new System.ArgumentNullException("stats");
            }
            // Field by field copy gives the caller a snapshot that later traffic on the live
            // object does not change.
            transmittedPackets = stats.transmittedPackets;
            receivedPackets = stats.receivedPackets;
            duplicatePackets = stats.duplicatePackets;
            asyncPackets = stats.asyncPackets;
            receiveTimeouts = stats.receiveTimeouts;
        }
    }
}
