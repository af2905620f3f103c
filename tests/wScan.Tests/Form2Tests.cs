using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace wScan.Tests
{
	/// <summary>
	/// Form2's jobs run over COM7, a link that stubs/scanner.py makes to its pseudo-terminal in a
	/// fresh working folder; the test command preloads stubs/ptyshim.so so that Mono can open it.
	/// </summary>
	public class Form2Tests : IDisposable
	{
		/// <summary>
		/// The file a receive job writes. The receive test reads it back, and the stopped test
		/// requires that it does not exist.
		/// </summary>
		private const string Primi11 = "C:\\Scanpal\\Primi11.txt";
		private Process terminal;

		public Form2Tests()
		{
			string wFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(wFolder);
			// This sets the process-wide current directory. The stub started later inherits it,
			// and the relative file names in the tests resolve against it.
			Directory.SetCurrentDirectory(wFolder);
		}

		public void Dispose()
		{
			if (terminal != null && !terminal.HasExited)
			{
				terminal.Kill();
			}
		}

		// Starts the terminal stand-in in MODE with FILE, and waits for its COM7 link.
		private void Terminal(string mode, string file)
		{
			string wRoot = AppDomain.CurrentDomain.BaseDirectory;
			// Climbs from the test binaries' folder one parent at a time until stubs/scanner.py is
			// found. TrimEnd drops a trailing slash so that GetDirectoryName returns the parent
			// and not the same folder.
			while (!File.Exists(Path.Combine(wRoot, "stubs", "scanner.py")))
			{
				wRoot = Path.GetDirectoryName(wRoot.TrimEnd('/'));
			}
			// The arguments are the port number 7, the mode and the file. With shell execution
			// off, the stub runs in this process's working folder, where it makes COM7.
			terminal = Process.Start(new ProcessStartInfo("python3", Path.Combine(wRoot, "stubs", "scanner.py") + " 7 " + mode + " " + file) { UseShellExecute = false });
			// Polls up to 100 times at 50 ms, about 5 s, and then goes on whether or not the link
			// exists.
			for (int i = 0; i < 100 && !File.Exists("COM7"); i++)
			{
				System.Threading.Thread.Sleep(50);
			}
		}

		private static Form2 Shown(string operation)
		{
			Form2 form = new Form2(operation, 7);
			// PerformClick does nothing on a button that cannot be selected, and a button on a
			// form never shown cannot be, so transfer tests show the form first.
			form.Show();
			return form;
		}

		/// <summary>
		/// Controls[button] searches only the form's own children by name, so the button must sit
		/// directly on the form.
		/// </summary>
		private static void Click(Form2 form, string button)
		{
			((Button)form.Controls[button]).PerformClick();
		}

		private static object Call(Form2 form, string method, params object[] args)
		{
			// Invoke copies ref results back into args, and the record test reads them from there.
			return typeof(Form2).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
		}

		[Fact]
		public void Primi_WritesEveryRecordWithCrLf()
		{
			// Two Chr(200) in a row stay in a record's data; the terminal ends with three.
			File.WriteAllText("records.txt", "qkqk2\nA\u00c8\u00c8B\nC$\n", Encoding.GetEncoding(28591));
			Terminal("send", "records.txt");
			Form2 form = Shown("ZEMI");
			// The bar is fetched before the click because the transfer ends by disposing the form.
			ProgressBar bar = (ProgressBar)form.Controls["stsPrenos"];

			Click(form, "Button1");

			Assert.Equal("qkqk2\r\nA\u00c8\u00c8B\r\nC$\r\n", File.ReadAllText(Primi11));
			// Maximum comes from the 2 in the qkqk2 header. Value reaching it shows that both
			// records were counted.
			Assert.Equal(2, bar.Maximum);
			Assert.Equal(2, bar.Value);
			Assert.True(form.IsDisposed);
		}

		[Fact]
		public void Isprati_SendsEveryRowWithAmpersandForDollar()
		{
			File.WriteAllText("c:\\scanpal\\KonScan.xml", "<NewDataSet><Table><Podatok>1001;Kafe;12</Podatok></Table><Table><Podatok>1002;Caj$Menta;4</Podatok></Table></NewDataSet>");
			// In "receive" mode the stub records whatever the form sends into terminal.txt.
			Terminal("receive", "terminal.txt");
			Form2 form = Shown("PRATI");

			Click(form, "Button1");

			// Waits up to 10 s for the stub to finish writing before the file is read.
			terminal.WaitForExit(10000);
			Assert.Equal("1001;Kafe;12\n1002;Caj&Menta;4\n", File.ReadAllText("terminal.txt"));
		}

		[Fact]
		public void Prekin_WhileWaitingForTheFirstByte_EndsTheTransferAndWritesNoFile()
		{
			Terminal("receive", "terminal.txt");
			Form2 form = Shown("ZEMI");
			// A Windows Forms timer ticks through the message loop. Its click on Button2 can land
			// only while Button1's handler, still running, lets messages be processed.
			Timer prekin = new Timer { Interval = 300 };
			prekin.Tick += (sender, e) => { prekin.Stop(); Click(form, "Button2"); };
			prekin.Start();
			Stopwatch wait = Stopwatch.StartNew();

			Click(form, "Button1");

			// Without the stop, the receive would wait about 30 s for a byte.
			Assert.True(wait.ElapsedMilliseconds < 2000);
			Assert.True(form.IsDisposed);
			Assert.False(File.Exists(Primi11));
		}

		[Fact]
		public void Checksum_IsTheByteSumAsHighAndLowByte_With13SentAs14()
		{
			using (Form2 form = new Form2("ZEMI", 7))
			{
				// "ddd": 300 = 1 * 256 + 44; 33 * "d" + ")": 3341 = 13 * 256 + 13.
				Assert.Equal("\u0001,", Call(form, "MojCheck", "ddd"));
				// Both bytes are 13, so both are sent as 14.
				Assert.Equal("\u000e\u000e", Call(form, "MojCheck", new string('d', 33) + ")"));
			}
		}

		[Fact]
		public void ReceivedRecord_IsCheckedAndCutToItsText_BadOnesRefused_Chr200CrEnds()
		{
			using (Form2 form = new Form2("ZEMI", 7))
			{
				// "qyqy9": 525 = 2 * 256 + 13, so its checksum goes as 2, 14.
				object[] args = { "qyqy9\u0002\u000e\r" };
				Assert.Equal("D", Call(form, "Proveri_1Zapis_Iscisti", args));
				// The ref argument now holds only the record's text, with qyqy, the checksum bytes
				// and the CR removed.
				Assert.Equal("9", args[0]);
				// A second checksum byte of 15 instead of 14 gets the record refused.
				Assert.Equal("X", Call(form, "Proveri_1Zapis_Iscisti", new object[] { "qyqy9\u0002\u000f\r" }));
				Assert.Equal("K", Call(form, "Proveri_1Zapis_Iscisti", new object[] { "\u00c8\r" }));
			}
		}

		[Fact]
		public void ExpectedCount_IsTheTextAfterQkqk_WhereverItStands()
		{
			using (Form2 form = new Form2("ZEMI", 7))
			{
				Assert.Equal(12, Call(form, "Kolku_Da_Ocekuvam_Zapisi", "qkqk12"));
				// qkqk is found even after other text, and the digits that follow it give the
				// count.
				Assert.Equal(3, Call(form, "Kolku_Da_Ocekuvam_Zapisi", "T1qkqk3"));
				Assert.Equal(0, Call(form, "Kolku_Da_Ocekuvam_Zapisi", "PRVA;1"));
			}
		}
	}
}
