namespace Pridevex.ZWave.SerialPortSession
{
	/// <summary>
	/// The communication part's SessionLayer under the name RuntimeManager.LoadAssemblies loads.
	/// </summary>
	public class SessionLayer : Pridevex.ZWave.Communication.SessionLayer
	{
	}
}
