using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Windows.Forms;

namespace wScan
{
	static class Program
	{
		// wScan.exe OPERATION PORT: ZEMI receives from the terminal, any other operation sends to it.
		[STAThread]
		static void Main(string[] args)
		{
			Application.Run(new Form2(args[0], Conversions.ToInteger(args[1])));
		}
	}
}
