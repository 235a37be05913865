/*
 * Routes controller memory access to the application layer: Memory returns the manager itself, and
 * each IControllerMemory call is passed on to ApplicationLayer, which must be set first.
 */
using Pridevex.ZWave.Communication;
using Pridevex.ZWave.Devices;

namespace Pridevex.ZWave
{
	/// <summary>
	/// Holds the four communication layers of one controller; its memory is reached through the
	/// application layer.
	/// </summary>
	public class ZWaveManager : IController, IControllerMemory
	{
		public IApplicationLayer ApplicationLayer { get; set; }
		public ITransportLayer TransportLayer { get; set; }
		public ISessionLayer SessionLayer { get; set; }
		public IFrameLayer FrameLayer { get; set; }

		public IControllerMemory Memory
		{
			// The memory methods are explicit interface implementations, so callers reach them
			// only through this property or an IControllerMemory reference.
			get { return this; }
		}

		void IControllerMemory.PutByte(uint offset, byte value)
		{
			ApplicationLayer.ZWaveMemoryPutByte(offset, value);
		}

		byte[] IControllerMemory.GetBuffer(long offset, byte length)
		{
			// The cast keeps only the low 32 bits of offset.
			return ApplicationLayer.ZWaveMemoryGetBuffer((uint)offset, length);
		}

		void IControllerMemory.PutBuffer(uint offset, byte[] buffer, uint length)
		{
			ApplicationLayer.ZWaveMemoryPutBuffer(offset, buffer, length);
		}
	}
}
