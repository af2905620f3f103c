using System;
using System.Reflection;

namespace wScan
{
	public class frmAbout : System.Windows.Forms.Form
	{
		/// <summary>
		/// The short version, major.minor of the assembly's version, e.g. "1.0".
		/// </summary>
		public static string VerKratka()
		{
			Version wVer = Assembly.GetExecutingAssembly().GetName().Version;
			return wVer.Major + "." + wVer.Minor;
		}
	}
}
