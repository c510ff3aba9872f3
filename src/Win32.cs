/*
 * Declares the kernel32 calls that open a COM device, set its line settings and timeouts, move
 * bytes, drive RTS and DTR and read the modem lines, along with the constants and structs those
 * calls take. Each import records its Windows error, which GetLastError fetches right after a
 * failed call.
 */
using System;
using System.Runtime.InteropServices;

namespace SerialNET {
	/// <summary>
	/// The Windows API (kernel32.dll) as Port and License use it.
	/// </summary>
	internal class Win32 {
		internal const uint GENERIC_READ = 0x80000000;
		internal const uint GENERIC_WRITE = 0x40000000;
		internal const int OPEN_EXISTING = 3;
		/// <summary>
		/// A failed CreateFile returns this value, -1, rather than zero, so the result of an open
		/// must be tested against it.
		/// </summary>
		internal static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr (-1);

		internal const int ERROR_FILE_NOT_FOUND = 2;
		internal const int ERROR_ACCESS_DENIED = 5;
		internal const int ERROR_DEV_NOT_EXIST = 55;

		// EscapeCommFunction
		internal const int SETRTS = 3;
		internal const int CLRRTS = 4;
		internal const int SETDTR = 5;
		internal const int CLRDTR = 6;

		// GetCommModemStatus
		internal const int MS_CTS_ON = 0x10;
		internal const int MS_DSR_ON = 0x20;
		internal const int MS_RING_ON = 0x40;
		internal const int MS_RLSD_ON = 0x80;

		internal const int PURGE_TXCLEAR = 0x4;
		internal const int PURGE_RXCLEAR = 0x8;

		internal const int EV_CTS = 0x8;
		internal const int EV_DSR = 0x10;
		internal const int EV_RLSD = 0x20;
		internal const int EV_RING = 0x100;
		/// <summary>
		/// Zero until SetEV_ALL runs; after that it is 0x8 | 0x10 | 0x20 | 0x100 = 0x138, the CTS,
		/// DSR, DCD and ring events.
		/// </summary>
		internal static int EV_ALL = 0;

		// DCB.Flags bits: fBinary, fParity, fOutxCtsFlow, fOutxDsrFlow, fDtrControl (bits 4-5)
		// and fRtsControl (bits 12-13)
		internal const int DCB_BINARY = 0x1;
		internal const int DCB_PARITY = 0x2;
		internal const int DCB_OUTX_CTS_FLOW = 0x4;
		internal const int DCB_OUTX_DSR_FLOW = 0x8;
		/// <summary>
		/// fDtrControl is two bits starting at bit 4: value 1 (0x10) holds DTR on and value 2
		/// (0x20) lets the driver drive it for flow control, so DCB_BINARY | DTR_CONTROL_HANDSHAKE
		/// gives Flags 0x21.
		/// </summary>
		internal const int DTR_CONTROL_ENABLE = 0x10;
		internal const int DTR_CONTROL_HANDSHAKE = 0x20;
		/// <summary>
		/// fRtsControl is the same kind of two-bit field, starting at bit 12.
		/// </summary>
		internal const int RTS_CONTROL_ENABLE = 0x1000;
		internal const int RTS_CONTROL_HANDSHAKE = 0x2000;

		internal const uint MAXDWORD = 0xFFFFFFFF;

		[StructLayout (LayoutKind.Sequential)]
		internal struct DCB {
			/// <summary>
			/// SetCommState needs the struct size in this field: 28 bytes with this layout, made of
			/// three ints, three shorts, eight bytes and the final short.
			/// </summary>
			internal int DCBlength;
			internal int BaudRate;
			internal int Flags;
			internal short wReserved;
			internal short XonLim;
			internal short XoffLim;
			internal byte ByteSize;
			internal byte Parity;
			internal byte StopBits;
			internal byte XonChar;
			internal byte XoffChar;
			internal byte ErrorChar;
			internal byte EofChar;
			internal byte EvtChar;
			internal short wReserved1;
		}

		[StructLayout (LayoutKind.Sequential)]
		internal struct COMMTIMEOUTS {
			/// <summary>
			/// MAXDWORD here, with both read total values zero, makes ReadFile return at once with
			/// whatever is already buffered, possibly nothing.
			/// </summary>
			internal uint ReadIntervalTimeout;
			internal uint ReadTotalTimeoutMultiplier;
			internal uint ReadTotalTimeoutConstant;
			internal uint WriteTotalTimeoutMultiplier;
			internal uint WriteTotalTimeoutConstant;
		}

		internal static Platform Platform {
			get {
				// Every platform other than Windows CE reports WinXP.
				if (Environment.OSVersion.Platform == PlatformID.WinCE) {
					return Platform.WinCE;
				}
				return Platform.WinXP;
			}
		}

		internal static void SetEV_ALL () {
			EV_ALL = EV_CTS | EV_DSR | EV_RLSD | EV_RING;
		}

		/// <summary>
		/// The error of the import called before (each one sets SetLastError).
		/// </summary>
		internal static int GetLastError () {
			// The code comes from the last import on this thread that has SetLastError, so it must
			// be read before another such import runs.
			return Marshal.GetLastWin32Error ();
		}

		[DllImport ("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
		internal static extern IntPtr CreateFile (string lpFileName, uint dwDesiredAccess, int dwShareMode,
			IntPtr lpSecurityAttributes, int dwCreationDisposition, int dwFlagsAndAttributes, IntPtr hTemplateFile);

		[DllImport ("kernel32.dll", SetLastError = true)]
		internal static extern bool ReadFile (IntPtr hFile, byte[] lpBuffer, int nNumberOfBytesToRead,
			ref int lpNumberOfBytesRead, int lpOverlapped);

		[DllImport ("kernel32.dll", SetLastError = true)]
		internal static extern bool WriteFile (IntPtr hFile, byte[] lpBuffer, int nNumberOfBytesToWrite,
			ref int lpNumberOfBytesWritten, int lpOverlapped);

		[DllImport ("kernel32.dll", SetLastError = true)]
		internal static extern bool CloseHandle (IntPtr hObject);

		[DllImport ("kernel32.dll", SetLastError = true)]
		internal static extern bool GetCommModemStatus (IntPtr hFile, ref int lpModemStat);

		[DllImport ("kernel32.dll", SetLastError = true)]
		internal static extern bool EscapeCommFunction (IntPtr hFile, int dwFunc);

		[DllImport ("kernel32.dll", SetLastError = true)]
		internal static extern bool PurgeComm (IntPtr hFile, int dwFlags);

		[DllImport ("kernel32.dll", SetLastError = true)]
		internal static extern bool SetCommState (IntPtr hFile, ref DCB lpDCB);

		[DllImport ("kernel32.dll", SetLastError = true)]
		internal static extern bool SetCommTimeouts (IntPtr hFile, ref COMMTIMEOUTS lpCommTimeouts);
	}
}
