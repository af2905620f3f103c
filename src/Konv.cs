using Microsoft.VisualBasic.CompilerServices;
using System;

namespace wScan
{
	public static class Konv
	{
		/// <summary>
		/// A DataRow value as text; DBNull or null gives "".
		/// </summary>
		public static string ObjVoStr(object wObj)
		{
			if (wObj == null || wObj is DBNull)
			{
				return "";
			}
			return Conversions.ToString(wObj);
		}

		/// <summary>
		/// Text to a whole number; "" or text that is no number gives 0.
		/// </summary>
		public static int TxtVoInt(string wTxt)
		{
			int wBroj = 0;
			int.TryParse(wTxt, out wBroj);
			return wBroj;
		}
	}
}
