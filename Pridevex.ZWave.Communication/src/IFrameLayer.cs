namespace Pridevex.ZWave.Communication
{
	/// <summary>
	/// The IFrameLayer interface provides Open(), Close(), Write() methods for
	/// sending data frame messages to a Z-wave network. The interface also provides
	/// callback method for asynchronous notification of received messages.
	/// It allows errors to be signaled using exceptions.
	/// </summary>
	public interface IFrameLayer
	{
		/// <summary>
		/// The Open method establish a Z-Wave FrameLayer session. This method must be called
		/// before any other methods is called.
		/// </summary>
		/// <param name="transportLayer">transportlayer to use in framelayer.</param>
		/// <param name="connectionString">parameters used to create a port in TransportLayer, e.g. COM1, 115000, E81.</param>
		void Open(ITransportLayer transportLayer, string connectionString);

		/// <summary>
		/// The Close method terminates the FrameLayer session which cleans up all related resurces.
		/// </summary>
		void Close();

		/// <summary>
		/// The Write method transmits a given data frame through the middleware framelayer
		/// to the Z-Wave ITransportLayer for deliver to the Z-Wave controller.
		/// </summary>
		/// <param name="frame">DataFrame to transmit.</param>
		/// <returns>Whether the write succeeded or not</returns>
		bool Write(DataFrame frame);

		/// <summary>
		/// A valid FrameLayer must also implement a Dispose() method, since this
		/// is the canonical way to dispose an object.
		/// </summary>
		void Dispose();

		/// <summary>
		/// The SetCallbackHandler method sets the specified handler to be the callback
		/// handler for received asynchronous data frames from a Z-Wave controller.
		/// A single handler is held; setting it replaces any earlier one.
		/// </summary>
		/// <param name="handler">the handler for received data frames.</param>
        void SetCallbackHandler(IFrameLayerAsyncCallback handler);

        /// <summary>
        /// The GetStatistics method returns framelayer statistics. Quality monitoring can be performed 
        /// using this method. The return value is a FrameStatistics object reference.
        /// </summary>
        /// <returns>Frame statistics</returns>
        FrameStatistics GetStatistics();

        /// <summary>
        /// Enables or disables trace logging of the frames sent and received.
        /// </summary>
        void EnableTracing(bool enable);
	}
}
