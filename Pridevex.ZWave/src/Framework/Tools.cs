namespace Pridevex.Framework
{
	/// <summary>
	/// Text helpers shared by the parsers.
	/// </summary>
	public static class Tools
	{
		/// <summary>
		/// Two upper-case hex digits, e.g. 0x0A gives "0A".
		/// </summary>
		public static string GetHex(byte value)
		{
			return value.ToString("X2");
		}
	}
}
