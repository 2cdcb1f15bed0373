using System;

namespace NationalInstruments.VSDesigner.ErrorHandling
{
	/// <summary>
	/// Raised when a resource of the assembly is missing; the message names the resource.
	/// </summary>
	public class MStudioException : Exception
	{
		public MStudioException(string message, string resourceName) : base(message + " (" + resourceName + ")")
		{
		}
	}
}
