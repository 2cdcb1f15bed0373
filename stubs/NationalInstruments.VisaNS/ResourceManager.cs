// Stand-in for the VISA library's resource manager (NationalInstruments.VisaNS), a device layer
// that cannot be had here. The instruments this machine is said to have are the addresses listed,
// separated by ';', in the environment variable VISA_RESOURCES.
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace NationalInstruments.VisaNS
{
	public class ResourceManager
	{
		public const string Setting = "VISA_RESOURCES";

		private ResourceManager()
		{
		}

		public static ResourceManager GetLocalManager()
		{
			return new ResourceManager();
		}

		/// <summary>
		/// Matches a VISA search expression against the listed addresses: '?' is any one character,
		/// '*' and '+' repeat the one before, brackets, '|' and parentheses keep their meaning, and
		/// case is ignored. No match gives an empty array.
		/// </summary>
		public string[] FindResources(string expression)
		{
			StringBuilder pattern = new StringBuilder("^(?:");
			foreach (char c in expression)
			{
				if (c == '?')
					pattern.Append('.');
				else if ("*+[]()|^".IndexOf(c) >= 0)
					pattern.Append(c);
				else
					pattern.Append(Regex.Escape(c.ToString()));
			}
			Regex regex = new Regex(pattern.Append(")$").ToString(), RegexOptions.IgnoreCase);

			List<string> found = new List<string>();
			foreach (string address in (Environment.GetEnvironmentVariable(Setting) ?? "").Split(';'))
			{
				if (regex.IsMatch(address.Trim()))
					found.Add(address.Trim());
			}
			return found.ToArray();
		}
	}
}
