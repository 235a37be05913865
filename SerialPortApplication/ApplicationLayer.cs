namespace Pridevex.ZWave.SerialPortApplication
{
	/// <summary>
	/// The communication part's ApplicationLayer under the name RuntimeManager.LoadAssemblies loads.
	/// </summary>
	public class ApplicationLayer : Pridevex.ZWave.Communication.ApplicationLayer
	{
	}
}
