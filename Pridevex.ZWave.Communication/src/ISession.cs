namespace Pridevex.ZWave.Communication
{
	/// <summary>
	/// The ISession interface provides methods for sending and receiving data
	/// to and from a Z-Wave network. A session is serial, blocking and will
	/// handle retry's in the case of a packet getting lost.
	/// </summary>
	public interface ISession
	{
		/// <summary>
		/// The Open method establish a Z-Wave session.
		/// </summary>
		/// <param name="transportLayer">transportlayer to use in session.</param>
		/// <param name="connectionString">parameters used to create a port in TransportLayer, e.g. COM1, 115000, E81.</param>
		void Open(ITransportLayer transportLayer, string connectionString);

		/// <summary>
		/// The Close method closes the Z-Wave session.
		/// </summary>
		void Close();

		/// <summary>
		/// The Write method sends the specified data packet to a node in the
		/// Z-Wave network and waits for an ACK or NO ACK or a CANCELED from
		/// the intermediate Z-Wave controller (normal situation).
		/// 
		/// The method will block until it has got a response from the Z-Wave
		/// controller.
		/// 
		/// The return type is write successful or failed (unsuccessful or exception).
		/// </summary>
		/// <param name="DataPacket">DataPacket</param>
		/// <returns>Whether the write succeeded or not</returns>
		bool Write(DataPacket DataPacket);

		/// <summary>
		/// A valid FrameLayer must also implement a Dispose() method, since this
		/// is the canonical way to dispose an object.
		/// </summary>
		void Dispose();

		/// <summary>
		/// The SetCallbackHandler method sets the specified handler to be the callback
		/// handler for received data packets from a node in the Z-Wave network.
		/// </summary>
		/// <param name="handler">the handler for received data packets.</param>
		void SetCallbackHandler(ISessionLayerAsyncCallback handler);

		/// <summary>
		/// The GetStatistics method returns session statistics. Quality monitoring can be performed
		/// using this method. The return value is a SessionStatistics object reference.
		/// </summary>
		/// <returns>Session statistics</returns>
		SessionStatistics GetStatistics();

        /// <summary>
        /// Read the value of the MaxNoAckRetransmission property.
        /// </summary>
        /// <returns>MaxNoAckRetransmission value</returns>
        byte GetMaxNoAckRetransmission();

        /// <summary>
        /// Modify the value of the MaxNoAckRetransmission property.
        /// A value 2 or higher will enable No ACK retry handling.
        /// Modifying the value of the MaxNoAckRetransmission property will
        /// not affect any outstanding transmissions. Valid for nRF51 and Serial API.
        /// </summary>
        /// <param name="value">MaxNoAckRetransmission value</param>
        void SetMaxNoAckRetransmission(byte value);
	}
}
