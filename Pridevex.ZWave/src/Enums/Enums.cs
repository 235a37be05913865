namespace Pridevex.ZWave.Enums
{
	/// <summary>
	/// Status carried by a controller update event.
	/// </summary>
	public enum ApplicationControllerUpdateStatuses
	{
		NONE = 0x00
	}

	/// <summary>
	/// Status carried by a progress event.
	/// </summary>
	public enum ProgressStatuses
	{
	}
}
