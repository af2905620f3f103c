using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.IO.Ports;

namespace wScan
{
	/// <summary>
	/// The serial port that Form2 drives, on System.IO.Ports.SerialPort. Port n is "COM" + n;
	/// under Mono on Linux that name is a path in the working directory.
	/// </summary>
	public class Rs232
	{
		public enum Mode
		{
			NonOverlapped
		}

		public enum DataParity
		{
			Parity_None = Parity.None
		}

		public enum DataStopBit
		{
			StopBit_1 = StopBits.One
		}

		// Long enough that the bytes of one record at 19200 baud come in without an empty read.
		private const int READ_TIMEOUT = 20;

		private SerialPort m_Port;

		public Mode WorkingMode { get; set; }

		public byte[] InputStream { get; private set; }

		public void Open(int wPort, int wBaudRate, int wDataBits, DataParity wParity, DataStopBit wStopBit, int wBufferSize)
		{
			m_Port = new SerialPort("COM" + Conversions.ToString(wPort), wBaudRate, (Parity)wParity, wDataBits, (StopBits)wStopBit);
			m_Port.ReadBufferSize = wBufferSize;
			m_Port.WriteBufferSize = wBufferSize;
			m_Port.ReadTimeout = READ_TIMEOUT;
			m_Port.Open();
		}

		/// <summary>
		/// Sends each char as the one byte that Strings.Asc gives for it.
		/// </summary>
		public void Write(string wTekst)
		{
			byte[] wBajti = new byte[wTekst.Length];
			for (int i = 0; i <= wTekst.Length - 1; i++)
			{
				wBajti[i] = (byte)Strings.Asc(wTekst[i]);
			}
			m_Port.Write(wBajti, 0, wBajti.Length);
		}

		/// <summary>
		/// Reads up to wKolku bytes into InputStream and returns how many, or -1 when nothing
		/// arrives within the read timeout, or the other end has gone.
		/// </summary>
		public int Read(int wKolku)
		{
			InputStream = new byte[wKolku];
			try
			{
				int wProcitani = m_Port.Read(InputStream, 0, wKolku);
				if (wProcitani > 0)
				{
					return wProcitani;
				}
			}
			catch (TimeoutException)
			{
			}
			return -1;
		}

		public void Close()
		{
			m_Port.Close();
		}
	}
}
