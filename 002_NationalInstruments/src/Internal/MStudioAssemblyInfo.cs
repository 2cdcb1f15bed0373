using System;

namespace NationalInstruments.Internal
{
	class MStudioAssemblyInfo
	{
		public const string Version = "8.5.11.310"; 
		internal static readonly DateTime StartDate;
		internal static readonly DateTime ExpireDate;
	
		public static bool IsBetaExpired()
		{
			DateTime Now = System.DateTime.Now;
			return (Now >= ExpireDate || Now < StartDate) ;
		}

		public MStudioAssemblyInfo()
		{
		}
	}
}
