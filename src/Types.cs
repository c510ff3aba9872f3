using System;

namespace SerialNET {
	// Values as in the Windows DCB, so that Port.m_write_dcb hands them on as they are.
	public enum Parity {
		No = 0,
		Odd = 1,
		Even = 2,
		Mark = 3,
		Space = 4
	}

	public enum StopBits {
		One = 0,
		OnePointFive = 1,
		Two = 2
	}

	// The RTS and DTR setters test these bit by bit.
	[Flags]
	public enum Handshake {
		None = 0,
		RTS = 1,
		DTR = 2
	}

	internal enum Platform {
		WinCE,
		WinXP
	}

	/// <summary>
	/// The text read, or null when Timeout ms passed without data.
	/// </summary>
	public delegate void OnRead (string Data);
	public delegate void OnDSR (bool State);
	public delegate void OnCTS (bool State);
	public delegate void OnRI (bool State);
	public delegate void OnDCD (bool State);
	/// <summary>
	/// The Windows error code of the read that failed.
	/// </summary>
	public delegate void OnForceClose (int ErrorCode);
}
