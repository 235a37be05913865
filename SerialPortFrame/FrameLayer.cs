namespace Pridevex.ZWave.SerialPortFrame
{
	/// <summary>
	/// The communication part's FrameLayer under the name RuntimeManager.LoadAssemblies loads.
	/// </summary>
	public class FrameLayer : Pridevex.ZWave.Communication.FrameLayer
	{
	}
}
