/*
 * Declares the exception for application-layer errors, with the usual constructors: none, a
 * message, or a message wrapping an inner exception.
 */
using System;

namespace Pridevex.ZWave.Communication 
{
	/// <summary>
	/// Class for Application layer
	/// </summary>
    public class ApplicationLayerException : System.Exception 
    {
		public ApplicationLayerException() { }
		public ApplicationLayerException(string describe) : base(describe) { }
		public ApplicationLayerException(string describe, System.Exception innerException) : base(describe, innerException) { }
    }
}
