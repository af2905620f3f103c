/*
 * Runs a serial-port record transfer that either sends records from an XML file or receives
 * records and writes them to a text file, depending on the operation string given to the
 * constructor. The constructor stores the operation and port, and DrugoLoad sets the captions;
 * Button1_Click then calls Primi or Prati. Each of those opens the port at 19200 baud, 8 data
 * bits, no parity and 1 stop bit, runs its transfer loop, closes the port and closes the form.
 * Sending frames each record with a two-character sum checksum and a carriage return, and resends
 * it until a reply starting with ACK arrives. Receiving reads one character at a time, answers ACK
 * or NAK per record, and ends when three end-marker characters arrive in a row. PobaranKraj, set
 * by Button2, is polled after each Application.DoEvents call so that either loop can be aborted.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace wScan
{
	public class Form2 : System.Windows.Forms.Form
	{

#region  Windows Form Designer generated code 

		//Form overrides dispose to clean up the component list.
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if ((components != null))
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		//Required by the Windows Form Designer
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button _Button2;

		/// <summary>
		/// The setter moves the Click handler from the old button to the new one, so Button2_Click
		/// is attached as soon as InitializeComponent assigns the control; Button1 below works the
		/// same way with Button1_Click.
		/// </summary>
		internal virtual System.Windows.Forms.Button Button2
		{
			get
			{
				return _Button2;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_Button2 != null)
				{
					_Button2.Click -= Button2_Click;
				}
				_Button2 = value;
				if (_Button2 != null)
				{
					_Button2.Click += Button2_Click;
				}
			}
		}
		private System.Windows.Forms.TextBox _TextBox1;

		internal virtual System.Windows.Forms.TextBox TextBox1
		{
			get
			{
				return _TextBox1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_TextBox1 = value;
			}
		}
		private System.Windows.Forms.Button _Button1;

		internal virtual System.Windows.Forms.Button Button1
		{
			get
			{
				return _Button1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				if (_Button1 != null)
				{
					_Button1.Click -= Button1_Click;
				}
				_Button1 = value;
				if (_Button1 != null)
				{
					_Button1.Click += Button1_Click;
				}
			}
		}
		[DebuggerStepThrough()]private void InitializeComponent()
		{
			Button1 = new System.Windows.Forms.Button();
			TextBox1 = new System.Windows.Forms.TextBox();
			Button2 = new System.Windows.Forms.Button();
			stsPrenos = new System.Windows.Forms.ProgressBar();
			Label1 = new System.Windows.Forms.Label();
			Label2 = new System.Windows.Forms.Label();
			TextBox2 = new System.Windows.Forms.TextBox();
			Label3 = new System.Windows.Forms.Label();
			Label4 = new System.Windows.Forms.Label();
			SuspendLayout();
			//
			//Button1
			//
			Button1.Font = new System.Drawing.Font("Microsoft Sans Serif", 20.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)0);
			Button1.Location = new System.Drawing.Point(112, 296);
			Button1.Name = "Button1";
			Button1.Size = new System.Drawing.Size(224, 64);
			Button1.TabIndex = 0;
			//
			//TextBox1
			//
			TextBox1.Location = new System.Drawing.Point(112, 56);
			TextBox1.Name = "TextBox1";
			TextBox1.Size = new System.Drawing.Size(448, 20);
			TextBox1.TabIndex = 1;
			TextBox1.Text = "";
			//
			//Button2
			//
			Button2.Font = new System.Drawing.Font("Microsoft Sans Serif", 20.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, (byte)0);
			Button2.Location = new System.Drawing.Point(360, 296);
			Button2.Name = "Button2";
			Button2.Size = new System.Drawing.Size(192, 64);
			Button2.TabIndex = 2;
			Button2.Text = "Prekin";
			//
			//stsPrenos
			//
			stsPrenos.Location = new System.Drawing.Point(112, 176);
			stsPrenos.Name = "stsPrenos";
			stsPrenos.Size = new System.Drawing.Size(448, 32);
			stsPrenos.TabIndex = 3;
			//
			//Label1
			//
			Label1.Location = new System.Drawing.Point(120, 104);
			Label1.Name = "Label1";
			Label1.Size = new System.Drawing.Size(432, 24);
			Label1.TabIndex = 4;
			//
			//Label2
			//
			Label2.Location = new System.Drawing.Point(120, 144);
			Label2.Name = "Label2";
			Label2.Size = new System.Drawing.Size(64, 16);
			Label2.TabIndex = 6;
			//
			//TextBox2
			//
			TextBox2.Location = new System.Drawing.Point(112, 240);
			TextBox2.Name = "TextBox2";
			TextBox2.Size = new System.Drawing.Size(616, 20);
			TextBox2.TabIndex = 7;
			TextBox2.Text = "";
			//
			//Label3
			//
			Label3.Location = new System.Drawing.Point(240, 144);
			Label3.Name = "Label3";
			Label3.Size = new System.Drawing.Size(88, 16);
			Label3.TabIndex = 8;
			//
			//Label4
			//
			Label4.Location = new System.Drawing.Point(368, 144);
			Label4.Name = "Label4";
			Label4.Size = new System.Drawing.Size(184, 16);
			Label4.TabIndex = 9;
			//
			//Form2
			//
			AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			ClientSize = new System.Drawing.Size(736, 405);
			Controls.AddRange(new System.Windows.Forms.Control[] {
				this.Label4,
				this.Label3,
				this.TextBox2,
				this.Label2,
				this.Label1,
				this.stsPrenos,
				this.Button2,
				this.TextBox1,
				this.Button1
			});
			Name = "Form2";
			Text = "Form2";
			ResumeLayout(false);

		}

#endregion

#region  Vars 

		/// <summary>
		/// KRAJ_CELOSEN is the single character with code 200; MKOLKU_200 is how many of them in a
		/// row Obr1Char counts before it reports end of transfer with status "K".
		/// </summary>
		private string KRAJ_CELOSEN;
		private int MKOLKU_200;

		/// <summary>
		/// One port object is shared by Prati or Primi and by every read and write helper below,
		/// and it is opened once per transfer.
		/// </summary>
		private Rs232 m_CommPort;

		private int m_ModemPort;
		/// <summary>
		/// Set only by Button2_Click and never reset, so after an abort request every later wait or
		/// retry loop breaks at its next check.
		/// </summary>
		private bool PobaranKraj;
		/// <summary>
		/// True while ProcitajXml or ZemiZapisi runs; Button2_Click closes the form directly only
		/// when it is false, otherwise the running transfer unwinds and Prati or Primi closes the
		/// form.
		/// </summary>
		private bool PocnaPrenos;

		private string bKojaOperacija;
		private int bKojPort;
#endregion
#region  Stanje 

		internal virtual System.Windows.Forms.Label Label2
		{
			get
			{
				return _Label2;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_Label2 = value;
			}
		}

		internal virtual System.Windows.Forms.Label Label1
		{
			get
			{
				return _Label1;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_Label1 = value;
			}
		}

		internal virtual System.Windows.Forms.TextBox TextBox2
		{
			get
			{
				return _TextBox2;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_TextBox2 = value;
			}
		}

		internal virtual System.Windows.Forms.Label Label3
		{
			get
			{
				return _Label3;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_Label3 = value;
			}
		}

		internal virtual System.Windows.Forms.Label Label4
		{
			get
			{
				return _Label4;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_Label4 = value;
			}
		}

		internal virtual System.Windows.Forms.ProgressBar stsPrenos
		{
			get
			{
				return _stsPrenos;
			}
			[MethodImpl(MethodImplOptions.Synchronized)]
			set
			{
				_stsPrenos = value;
			}
		}
		private System.Windows.Forms.Label _Label2;
		private System.Windows.Forms.Label _Label1;
		private System.Windows.Forms.TextBox _TextBox2;
		private System.Windows.Forms.Label _Label3;
		private System.Windows.Forms.Label _Label4;
		private System.Windows.Forms.ProgressBar _stsPrenos;
#endregion

#region  Funkcii 

		/// <summary>
		/// The order matters: InitializeComponent must create the controls before DrugoLoad sets
		/// their text.
		/// </summary>
		public Form2(string KojaOperacija, int wKojPort) : base()
		{
			KRAJ_CELOSEN = Conversions.ToString(Strings.Chr(200));
			MKOLKU_200 = 3;
			m_CommPort = new Rs232();
			m_ModemPort = 0;
			PobaranKraj = false;
			PocnaPrenos = false;

			//This call is required by the Windows Form Designer.
			InitializeComponent();
			bKojaOperacija = KojaOperacija;
			bKojPort = wKojPort;
			DrugoLoad();
		}

		private void DrugoLoad()
		{
			m_ModemPort = bKojPort;
			// Case-sensitive comparison; any value other than exactly "ZEMI" selects sending.
			if (Operators.CompareString(bKojaOperacija, "ZEMI", false) == 0)
			{
				Button1.Text = "Primi";
			}
			else
			{
				Button1.Text = "Isprati";
			}

			this.Text = "SCANPAL/IFC  *****  Verzija: " + frmAbout.VerKratka() + "  *****  COM" + Conversions.ToString(bKojPort);
			TextBox1.TabStop = false;
			TextBox2.TabStop = false;
			// Both text boxes only display progress written by code, so they are disabled and left
			// out of the tab order.
			TextBox1.Enabled = false;
			TextBox2.Enabled = false;



		}

		private void Button1_Click(System.Object sender, System.EventArgs e)
		{
			// Disabling the button stops a second click, handled during DoEvents pumping, from
			// starting a nested transfer on the same port.
			Button1.Enabled = false;
			TextBox2.Text = "";

			if (Operators.CompareString(bKojaOperacija, "ZEMI", false) == 0)
			{
				Primi();
			}
			else
			{
				Prati();
			}

			TextBox2.Text = "";
			Button1.Enabled = true;
		}

		private void Prati()
		{
			//ITRANSFER PODATOCI
			TextBox1.Text = "";
			// MPortOpen is cleared after the normal Close, so the finally block closes the port
			// again only when an exception was thrown after Open succeeded.
			bool MPortOpen = false;
			try
			{
				m_CommPort.WorkingMode = Rs232.Mode.NonOverlapped;
				m_CommPort.Open(m_ModemPort, 19200, 8, Rs232.DataParity.Parity_None, Rs232.DataStopBit.StopBit_1, 4096);
				MPortOpen = true;
				System.Threading.Thread.Sleep(200);

				ProcitajXml();
				Application.DoEvents();

				m_CommPort.Close();
				MPortOpen = false;

			}
			catch (Exception ex)
			{
				Interaction.MsgBox(ex.Message, MsgBoxStyle.OkOnly, null);
			}
			finally
			{
				try
				{
					if (MPortOpen)
					{
						Application.DoEvents();
						m_CommPort.Close();
					}
				}
				catch (Exception exx)
				{
				}
			}

			// The form closes after every outcome: success, error message or abort.
			Close();
		}

		private bool ProcitajXml()
		{
			//ITRANSFER PODATOCI
			string wDat = "c:\\scanpal\\KonScan.xml";
			DataSet dstm = new DataSet();
			bool wProcitano = false;

			PocnaPrenos = true;

			try
			{
				TextBox1.Text = "Citam podatoci";
				Application.DoEvents();

				// Only the first table is used, and each row must have a "Podatok" column; a
				// missing file or column throws, and the exception is shown in a message box
				// before any record is sent.
				dstm.ReadXml(wDat);

				DataTable odn = dstm.Tables[0];
				int wBt = odn.Rows.Count;
				TextBox1.Text = "Prenesuvam zapisi: " + Conversions.ToString(wBt);
				stsPrenos.Maximum = wBt;
				stsPrenos.Value = 0;

				string ctmp = "";

				for (int wClan = 0; wClan <= wBt - 1; wClan++)
				{
					// Each "$" is replaced by "&" before sending; the untrimmed text is what gets
					// sent, and the trimmed copy is only displayed.
					ctmp = Konv.ObjVoStr(odn.Rows[wClan]["Podatok"]).Replace("$", "&");
					TextBox2.Text = ctmp.Trim();

					// ProbajEdenZapisPoProtokol returns false only on abort, so the loop stops at
					// the first aborted record, and the progress bar advances once per
					// acknowledged record.
					if (!ProbajEdenZapisPoProtokol(ctmp))
					{
						break;
					}
					else
					{
						stsPrenos.Value += 1;
						Application.DoEvents();
					}
				}
			}
			catch (Exception ex)
			{
				Interaction.MsgBox(ex.Message, MsgBoxStyle.OkOnly, null);
			}

			PocnaPrenos = false;
			return wProcitano;
		}

		private bool ProbajEdenZapisPoProtokol(string wZapis)
		{
			string cVneseno = null;
			int wBr = 0;
			bool wTrep = false;

			// The checksum is computed once and reused for every resend; the frame is the record,
			// two checksum characters and a carriage return.
			string wCheck = MojCheck(wZapis);
			wBr = 0;
			wTrep = false;

			Label1.Text = "";
			while (true)
			{
				//ISPRATI KOMANDA
				m_CommPort.Write(wZapis + wCheck + '\r');
				System.Threading.Thread.Sleep(2);
				Application.DoEvents();
				if (PobaranKraj)
					break;

				//ACK ILI NAK
				cVneseno = ReadDodekaIma();
				// An empty reply marks Label4 with a leading "$", waits 500 ms and reads once more
				// before deciding.
				if (Operators.CompareString(cVneseno, "", false) == 0)
				{
					if (!Label4.Text.StartsWith("$"))
					{
						Label4.Text = '$' + Label4.Text;
					}

					System.Threading.Thread.Sleep(500);
					Application.DoEvents();
					if (PobaranKraj)
						break;
					cVneseno = ReadDodekaIma();
					if (Operators.CompareString(cVneseno, "", false) != 0)
					{
						Label4.Text = cVneseno;
					}
				}
				else
				{
					Label4.Text = cVneseno;
				}
				// Only a reply starting with "ACK" accepts the record; anything else, including an
				// empty reply, resends the same frame, and there is no retry limit other than an
				// abort.
				if (cVneseno.StartsWith("ACK"))
				{
					return true;
				}

				Label1.Text = "Povtoruvam";
				// Label3 counts resends across all records by parsing its own text, while Label2
				// toggles its pattern every 10 resends of this record.
				Label3.Text = Conversions.ToString(Konv.TxtVoInt(Label3.Text) + 1);
				wBr += 1;
				if ((wBr % 10) == 0)
				{
					if (wTrep)
					{
						Label2.Text = "-----";
					}
					else
					{
						Label2.Text = "/////";
					}
					wTrep = !wTrep;
				}
				Application.DoEvents();
			}

			Label1.Text = "";
			return false;
		}

		/// <summary>
		/// Reads one byte at a time until Read(1) returns -1 and appends each byte as a character;
		/// an exception ends reading and returns whatever was collected, so an empty string means
		/// nothing arrived.
		/// </summary>
		private string ReadDodekaIma()
		{
			string cInChar = null;

			cInChar = "";
			try
			{

				while ((m_CommPort.Read(1)) != -1)
				{
					cInChar += Conversions.ToString(Strings.Chr(m_CommPort.InputStream[0]));
				}
			}
			catch (Exception ex)
			{
			}

			return cInChar;
		}

		/// <summary>
		/// Returns at most one character, or an empty string when no byte is available or the read
		/// throws.
		/// </summary>
		private string ReadEdenChar()
		{
			string cInc = null;
			cInc = "";

			try
			{

				if ((m_CommPort.Read(1)) != -1)
				{
					cInc = Conversions.ToString(Strings.Chr(m_CommPort.InputStream[0]));
				}
			}
			catch (Exception ex)
			{
			}
			return cInc;
		}

		/// <summary>
		/// Sums the character codes, splits the sum into a high part (sum / 256) and a low part
		/// (sum % 256), and turns each part into a character. A part equal to 13 becomes 14, so the
		/// checksum can never contain the carriage return that ends a frame. For example, "AB" sums
		/// to 65 + 66 = 131, which gives Chr(0) + Chr(131); a sum of 3341 (13 * 256 + 13) gives
		/// Chr(14) + Chr(14).
		/// </summary>
		private string MojCheck(string wZapis)
		{
			//SO 2 CHARS

			int i = 0;
			int wBajta = 0;
			int wcel = 0;
			int wOst = 0;

			wBajta = 0;
			for (i = 0; i <= wZapis.Length - 1; i++)
			{
				wBajta += Strings.Asc(wZapis.Substring(i, 1));
			}
			wcel = wBajta / 256;
			wOst = wBajta - wcel * 256;

			if (wcel == 13)
				wcel = 14;
			if (wOst == 13)
				wOst = 14;

			return Conversions.ToString(Strings.Chr(wcel)) + Strings.Chr(wOst);
		}

		private void Button2_Click(System.Object sender, System.EventArgs e)
		{
			PobaranKraj = true;
			if (!PocnaPrenos)
			{
				Close();
			}
		}

		private void Primi()
		{
			//ITRANSFER PODATOCI
			TextBox1.Text = "";
			bool MPortOpen = false;
			try
			{
				m_CommPort.WorkingMode = Rs232.Mode.NonOverlapped;
				m_CommPort.Open(m_ModemPort, 19200, 8, Rs232.DataParity.Parity_None, Rs232.DataStopBit.StopBit_1, 4096);
				MPortOpen = true;
				System.Threading.Thread.Sleep(200);

				ZemiZapisi();

				Application.DoEvents();
				m_CommPort.Close();
				MPortOpen = false;

			}
			catch (Exception ex)
			{
				Interaction.MsgBox(ex.Message, MsgBoxStyle.OkOnly, null);
			}
			finally
			{
				try
				{
					if (MPortOpen)
					{
						Application.DoEvents();
						m_CommPort.Close();
					}
				}
				catch (Exception exx)
				{
				}
			}

			Close();
		}

		/// <summary>
		/// Collects received records in a growing array until ZemiEdenZapisPoProtokol returns
		/// false. The first record also carries the expected count, which becomes the progress bar
		/// maximum; each later record advances the bar only when that count is positive.
		/// </summary>
		private bool ZemiZapisi()
		{
			//ITRANSFER PODATOCI

			string cProbajProcit = null;
			string[] aZapisi = new string[0];
			int i = -1;
			int wTvai = 0;
			string wStatus = "";
			bool wStatusOK = false;

			wTvai = 0;
			wStatus = "";

			PocnaPrenos = true;

			try
			{
				TextBox1.Text = "Citam podatoci";
				Application.DoEvents();

				TextBox1.Text = "Prevzemam zapisi: ";

				while (true)
				{
					if (!ZemiEdenZapisPoProtokol(ref cProbajProcit, ref wStatus))
					{
						break;
					}

					i += 1;

					// CopyArray keeps the earlier records while the array grows by one slot.
					aZapisi = (string[])Microsoft.VisualBasic.CompilerServices.Utils.CopyArray(aZapisi, new string[i + 1]);
					aZapisi[i] = cProbajProcit;
					TextBox2.Text = cProbajProcit.Trim();
					try
					{

						if (i == 0)
						{
							wTvai = Kolku_Da_Ocekuvam_Zapisi(cProbajProcit);
							stsPrenos.Maximum = wTvai;
							stsPrenos.Value = 0;
						}
						else
						{
							if (wTvai > 0)
							{
								stsPrenos.Value += 1;
								Application.DoEvents();
							}
						}
					}
					catch (Exception exc)
					{
						// An exception from the progress bar, such as Value going past Maximum, is
						// shown here and reception continues.
						Interaction.MsgBox(exc.Message, MsgBoxStyle.OkOnly, null);
					}
				}

			}
			catch (Exception ex)
			{
				Interaction.MsgBox(ex.Message, MsgBoxStyle.OkOnly, null);
			}

			PocnaPrenos = false;

			// The file is written only when the transfer ended with the end frame "K"; an abort or
			// timeout leaves the collected records unsaved.
			if (Operators.CompareString(wStatus, "K", false) == 0)
			{
				wStatusOK = true;
				wStatusOK = ZapisiProcitano(aZapisi);
			}
			else
			{
				wStatusOK = false;
			}
			return wStatusOK;
		}

		private void comm_NAK()
		{
			m_CommPort.Write("NAK\r");
			System.Threading.Thread.Sleep(2);
		}

		private void comm_ACK()
		{
			m_CommPort.Write("ACK\r");
			System.Threading.Thread.Sleep(2);
		}

		/// <summary>
		/// Waits for the first character of a frame, polling every 200 ms. Every 10 empty polls it
		/// sends NAK and toggles Label2, and after 150 polls it returns false. wKol is not reset
		/// between resends, so that limit covers all waiting for one record. Comm_Zapis then
		/// gathers the rest of the frame. A valid data frame is answered with ACK and returned as
		/// the payload, a bad frame gets NAK and is waited for again, and an end frame breaks out
		/// with wStatus "K".
		/// </summary>
		private bool ZemiEdenZapisPoProtokol(ref string cVneseno, ref string wStatus)
		{
			string cInc = null;
			bool wOK = false;
			int wKol = 0;
			bool trepku = true;

			wStatus = "";
			cVneseno = "";
			Label1.Text = "";

			string wProcitano = null;

			while (true)
			{
				wOK = false;

				while (true)
				{
					cInc = ReadEdenChar();
					if (Operators.CompareString(cInc, "", false) != 0)
					{
						wOK = true;
						break;
					}

					System.Threading.Thread.Sleep(200);

					wKol += 1;
					if (wKol > 150)
					{
						break;
					}
					else if ((wKol % 10) == 0)
					{
						comm_NAK();
						if (trepku)
						{
							Label2.Text = "-----";
						}
						else
						{
							Label2.Text = "/////";
						}
						trepku = !trepku;
					}
					Application.DoEvents();
					if (PobaranKraj)
					{
						break;
					}
				}

				Application.DoEvents();
				if (PobaranKraj)
				{
					cVneseno = "";
					break;
				}

				if (!wOK)
				{
					cVneseno = "";
					return false;
				}

				Comm_Zapis(cInc, ref wProcitano, ref wStatus);
				Application.DoEvents();
				if (PobaranKraj)
					break;

				if (Operators.CompareString(wStatus, "D", false) == 0)
				{
					string cProd = Proveri_1Zapis_Iscisti(ref wProcitano);
					if (Operators.CompareString(cProd, "K", false) == 0)
					{
						wStatus = "K";
					}
					else if (Operators.CompareString(cProd, "X", false) == 0)
					{
						wStatus = "X";
					}
				}
				// "E" is never assigned; only "K" ends the loop here.
				if (Operators.CompareString(wStatus, "E", false) == 0 || Operators.CompareString(wStatus, "K", false) == 0)
				{
					break;
				}

				// An empty status, left when the line went quiet before a carriage return, sends
				// neither reply and waits for a fresh frame.
				if (Operators.CompareString(wStatus, "X", false) == 0)
				{
					comm_NAK();
				}
				else if (Operators.CompareString(wStatus, "D", false) == 0)
				{
					comm_ACK();
					cVneseno = wProcitano;
					return true;
				}
			}

			Label1.Text = "";
			return false;
		}

		/// <summary>
		/// Clears the frame text and status, then processes the first character. If the frame is
		/// not finished, it waits up to 2500 polls of about 2 ms for a second character, and a
		/// timeout gives "X". After that it reads the remaining characters without waiting,
		/// stopping when the input runs dry or the status becomes "D" or "K". The end-marker
		/// counter and buffer start at zero on each call.
		/// </summary>
		private void Comm_Zapis(string cVnesenChar, ref string wProbajProcit, ref string wStatus)
		{
			int wTimOut = 0;
			int wBrojRazdvCharsk = 0;
			string wRazdvCharsk = "";

			wProbajProcit = "";
			wStatus = "";

			Obr1Char(cVnesenChar, ref wProbajProcit, ref wStatus, ref wBrojRazdvCharsk, ref wRazdvCharsk);

			if (Operators.CompareString(wStatus, "K", false) != 0)
			{

				if (Operators.CompareString(wStatus, "D", false) == 0)
					return;

				wStatus = "";
				while (true)
				{
					cVnesenChar = ReadEdenChar();
					if (Operators.CompareString(cVnesenChar, "", false) != 0)
						break;
					wTimOut += 1;
					if (wTimOut > 2500)
					{
						wStatus = "X";
						return;
					}
					Application.DoEvents();
					if (PobaranKraj)
					{
						break;
					}
					System.Threading.Thread.Sleep(2);
				}

				Application.DoEvents();
				if (PobaranKraj)
				{
					// "Y" marks an abort; the caller leaves on PobaranKraj before it acts on this
					// status.
					wStatus = "Y";
					return;
				}

				Obr1Char(cVnesenChar, ref wProbajProcit, ref wStatus, ref wBrojRazdvCharsk, ref wRazdvCharsk);
				if (Operators.CompareString(wStatus, "K", false) != 0)
				{
					if (Operators.CompareString(wStatus, "D", false) == 0)
						return;

					while (true)
					{
						cVnesenChar = ReadEdenChar();
						if (Operators.CompareString(cVnesenChar, "", false) == 0)
							break;

						Obr1Char(cVnesenChar, ref wProbajProcit, ref wStatus, ref wBrojRazdvCharsk, ref wRazdvCharsk);

						if (Operators.CompareString(wStatus, "K", false) == 0)
							break;

						if (Operators.CompareString(wStatus, "D", false) == 0)
							return;
					}
				}
			}
		}

		/// <summary>
		/// A carriage return ends the frame with status "D" and is kept in the text. End-marker
		/// characters are held back in wPrivr and counted, and the third in a row sets "K". Any
		/// other character first flushes the held markers into the text, so fewer than three
		/// markers count as data. For example, marker, marker, "A" appends both markers and then
		/// "A", and the counter returns to 0.
		/// </summary>
		private void Obr1Char(string cVneseno, ref string wProbajProcit, ref string wStatus, ref int wK200, ref string wPrivr)
		{
			if (Operators.CompareString(cVneseno, "\r", false) == 0)
			{
				wStatus = "D";

				if (wK200 > 0)
				{
					wProbajProcit += wPrivr;
					wK200 = 0;
					wPrivr = "";
				}
				wProbajProcit += cVneseno;
			}
			else if (Operators.CompareString(cVneseno, KRAJ_CELOSEN, false) == 0)
			{
				wK200 += 1;
				wPrivr += KRAJ_CELOSEN;

				if (wK200 == MKOLKU_200)
				{
					wStatus = "K";
				}
			}
			else
			{
				if (wK200 > 0)
				{
					wProbajProcit += wPrivr;
					wK200 = 0;
					wPrivr = "";
				}
				wProbajProcit += cVneseno;
			}
		}

		/// <summary>
		/// A data frame must contain "qyqy" before its first carriage return, and its checksum is
		/// checked next. Otherwise, text of exactly one end marker followed by a carriage return (a
		/// lone marker flushed by Obr1Char) is the end frame "K". Anything else is "X".
		/// </summary>
		private string Proveri_1Zapis_Iscisti(ref string wProbajProcit)
		{
			int wPocetok = 0;
			int wKraj = 0;
			string wRes = "X";

			wPocetok = wProbajProcit.IndexOf("qyqy");
			wKraj = wProbajProcit.IndexOf('\r');

			if (wPocetok >= 0 && wKraj > wPocetok)
			{
				if (Proveri_Check_Iscisti(ref wProbajProcit, wPocetok, wKraj))
				{
					wRes = "D";
				}
			}
			else if (wProbajProcit.Length == 2 && Operators.CompareString(wProbajProcit.Substring(0, 1), KRAJ_CELOSEN, false) == 0 && Operators.CompareString(wProbajProcit.Substring(1, 1), "\r", false) == 0)
			{
				wRes = "K";
			}

			return wRes;
		}

		/// <summary>
		/// The two characters before the carriage return are the checksum, computed with the same
		/// rule as MojCheck over the text from "qyqy" up to them, prefix included. On a match, cTek
		/// becomes only the payload, and any text before the prefix is dropped. For example,
		/// "qyqyAB" + c1 + c2 + "\r" gives wAt1 = 0 and wAt2 = 8; the sum covers "qyqyAB" (8 - 0 -
		/// 2 = 6 characters), and the payload is Substring(4, 2) = "AB".
		/// </summary>
		private bool Proveri_Check_Iscisti(ref string cTek, int wAt1, int wAt2)
		{
			if (wAt2 - wAt1 < 3)
			{
				return false;
			}

			int i = 0;
			int wBajta = 0;
			int wcel = 0;
			int wOst = 0;
			int wLen = 0;
			string cChek = null;

			cChek = cTek.Substring(wAt1, wAt2 - wAt1 - 2);
			wLen = cChek.Length;
			wBajta = 0;

			for (i = 1; i <= wLen; i++)
			{
				wBajta += Strings.Asc(cChek.Substring(i - 1, 1));
			}
			wcel = wBajta / 256;
			wOst = wBajta - wcel * 256;

			if (wcel == 13)
				wcel = 14;
			if (wOst == 13)
				wOst = 14;

			if (Operators.CompareString(Conversions.ToString(Strings.Chr(wcel)), cTek.Substring(wAt2 - 2, 1), false) == 0 && Operators.CompareString(Conversions.ToString(Strings.Chr(wOst)), cTek.Substring(wAt2 - 1, 1), false) == 0)
			{
				cTek = cTek.Substring(wAt1 + 4, wAt2 - 2 - (wAt1 + 4));
				return true;
			}
			return false;
		}
		/// <summary>
		/// Parses the text after "qkqk" to the end of the first record with Konv.TxtVoInt, so
		/// "qkqk25" gives 25; it returns 0 when the marker is missing or the text has 4 characters
		/// or fewer.
		/// </summary>
		private int Kolku_Da_Ocekuvam_Zapisi(string wProbajProcit)
		{
			int wPocetok = 0;
			int wDolz = 0;
			string wTxt = null;
			int wt_OvoGo_Chitav = 0;

			wt_OvoGo_Chitav = 0;

			wPocetok = wProbajProcit.IndexOf("qkqk");
			wDolz = wProbajProcit.Length;

			if (wPocetok >= 0 && wDolz > 4)
			{

				wTxt = wProbajProcit.Substring(wPocetok + 4, wDolz - wPocetok - 4);
				wt_OvoGo_Chitav = Konv.TxtVoInt(wTxt);

			}
			return wt_OvoGo_Chitav;
		}

		/// <summary>
		/// Creates or overwrites the output file and writes each record followed by CR LF; it
		/// returns true only if every write succeeded, and a null array produces an empty file.
		/// </summary>
		private bool ZapisiProcitano(string[] acPole)
		{
			bool ZapisiProcitanoRet = default;

			BinaryWriter bw = default;
			string wFile = null;
			int i = 0;
			int wBr = 0;
			Stream fs = null;

			try
			{
				wFile = "C:\\Scanpal\\Primi11.txt";

				fs = File.Open(wFile, FileMode.Create, FileAccess.Write);
				bw = new BinaryWriter(fs);

				wBr = 0;
				if (!(acPole == null))
					wBr = acPole.Length;

				for (i = 1; i <= wBr; i++)
				{
					Zapisi_1_Procitano(bw, acPole[i - 1]);
				}
				bw.Flush();
				fs.Close();
				ZapisiProcitanoRet = true;

			}
			catch (Exception ex)
			{
				Interaction.MsgBox(ex.Message, MsgBoxStyle.OkOnly, null);
			}

			return ZapisiProcitanoRet;

		}

		private void Zapisi_1_Procitano(BinaryWriter bw, string wTekst)
		{

			int i = 0;
			int wTL = 0;

			wTL = wTekst.Length;
			for (i = 0; i <= wTL - 1; i++)
			{
				// BinaryWriter writes chars with its default UTF-8 encoding, so characters above
				// code 127 take more than one byte in the file.
				bw.Write(System.Convert.ToChar(wTekst.Substring(i, 1)));
			}
			bw.Write('\r');
			bw.Write('\n');

		}
#endregion
	}
}
