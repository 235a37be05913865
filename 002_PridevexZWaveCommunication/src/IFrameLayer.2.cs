using ITransportLayer;


namespace Pridevex.ZWave.Communication
{
	/// <summary>
	/// Sends frames over a transport and hands received frames to one callback handler.
	/// </summary>
	public interface IFrameLayer
	{
		void Open(ITransportLayer.ITransportLayer transportLayer, string connectionString);
		void Close();
		bool Write(DataFrame frame);
		/// <summary>
		/// A single handler is held; setting it replaces any earlier one.
		/// </summary>
		void SetCallbackHandler(IFrameLayerAsyncCallback handler);
		FrameStatistics GetStatistics();
		void EnableTracing(bool enable);
	}
}
