/*
 * Holds VISA provider constants: the control assembly name and a format that wraps a value in
 * double quotes.
 */
using Microsoft.Win32;

using NationalInstruments.VSDesigner;

namespace NationalInstruments.ParameterAssistant.VisaProviders
{
	sealed class Config : NationalInstruments.VSDesigner.Config
	{
		/// <summary>
		/// Name of VISA control DLL
		/// </summary>
		public const string Assembly = "NationalInstruments.VisaNS";
		public const string ExpFormat = "\"{0}\"";
		
		private Config()
		{
		}
	}
}
