namespace Pridevex.ZWave.Devices
{
	/// <summary>
	/// A Z-Wave controller whose memory can be read and written.
	/// </summary>
	public interface IController
	{
		IControllerMemory Memory { get; }
	}

	/// <summary>
	/// The controller's non-volatile memory.
	/// </summary>
	public interface IControllerMemory
	{
		void PutByte(uint offset, byte value);
		byte[] GetBuffer(long offset, byte length);
		void PutBuffer(uint offset, byte[] buffer, uint length);
	}

	/// <summary>
	/// Information about a device in the network.
	/// </summary>
	public interface IDeviceInfo
	{
	}
}
