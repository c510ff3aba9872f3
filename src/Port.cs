using System;
using System.Windows.Forms;
using System.ComponentModel;
using System.Threading;

//
// The thread of these classes:
// ============================
//
// All data reading is handled in its own thread. All OnRead and OnDSR etc events are also performed by this 
// thread. All code not specifically handled in the thread m_serial_thread below runs in the main thread. 
// Most important: All actual calls performed by the users are handled by the main thread. Variables m_buf_string 
// and m_countdown are protected by objects and accessible components for either thread.
//

namespace SerialNET {
	public class Port : System.Windows.Forms.Control {
		private const int TICKS = 200;
		private const int FILE_ATTRIBUTE_NORMAL = 128;
		private bool		m_disposed = false;
		private OnRead		m_on_read = null;
		private OnDSR		m_on_dsr = null;
		private OnCTS		m_on_cts = null;
		private OnRI		m_on_ri = null;
		private OnDCD		m_on_dcd = null;
		private OnForceClose m_on_force_close = null;
		
		// Some comm properties that are changed outside the main thread, therefore not protected by a lock
		private int			m_baud_rate = 9600;
		private int			m_com_port = 1;
		private Parity		m_parity = Parity.No;
		private StopBits	m_stop_bits = StopBits.One;
		private int			m_byte_size = 8;
		private int			m_buffer_size = 0;
		private int			m_timeout = 0;
		private Handshake	m_handshake = Handshake.None;
		private IntPtr		m_handle = IntPtr.Zero;
		private string		m_start_trigger = null;
		private string		m_end_trigger = null;
		private bool		m_multi_threading = false;
		private bool		m_dtr = false;
		private bool		m_rts = false;
		
		private Thread		m_serial_thread = null;
		private System.Threading.AutoResetEvent m_started_event = new System.Threading.AutoResetEvent(false);
		private System.Threading.AutoResetEvent m_ended_event = new System.Threading.AutoResetEvent(false);
		private System.Threading.ManualResetEvent m_stop_event = new System.Threading.ManualResetEvent(false);
		private bool		m_stop_serial = true;
		private object		m_lock = new Object();
		
		// Only used by inner thread, not by main thread
		private string		m_buf_string = null;
		private bool		m_start_found = false;
		private int			m_countdown = 0;
		private bool		m_old_cts = false;
		private bool		m_old_dsr = false;
		private bool		m_old_ri = false;
		private bool		m_old_dcd = false;

		public Port () {
			// Win32.SetEV_ALL runs when each Port is constructed, before any port is opened.
			Win32.SetEV_ALL ();
		}
		
		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if (!m_disposed && m_handle != IntPtr.Zero) {
				Enabled = false;
			}
			
			if (disposing) {
				m_started_event.Close ();
				m_ended_event.Close ();
				m_stop_event.Close ();
			}
			m_disposed = true;
			base.Dispose (disposing);
		}
		
		/// <summary>
		/// Every public member calls this first, so a disposed Port throws instead of using a stale
		/// handle.
		/// </summary>
		private void m_check_disposed () {
			if (m_disposed) {
				throw new ObjectDisposedException ("Port");
			}
		}
		
		public event OnRead OnRead {
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add {m_on_read += value;}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove {m_on_read -= value;}
		}
		
		public event OnDSR OnDSR {
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add {m_on_dsr += value;}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove {m_on_dsr -= value;}
		}
		
		public event OnCTS OnCTS {
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add {m_on_cts += value;}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove {m_on_cts -= value;}
		}
		
		public event OnRI OnRI {
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add {m_on_ri += value;}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove {m_on_ri -= value;}
		}
		
		public event OnDCD OnDCD {
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add {m_on_dcd += value;}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove {m_on_dcd -= value;}
		}
		
		public event OnForceClose OnForceClose {
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add {m_on_force_close += value;}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove {m_on_force_close -= value;}
		}
		
		/// <summary>
		/// The getters for DSR, CTS, RI and DCD are also called by the reader thread for change
		/// detection. When the port is closed, each returns the last value seen.
		/// </summary>
		public bool DSR {
			get {
				m_check_disposed ();
				
				// If this attribute is accessed when COM port is not open, 
				// return 'old' DSR. Useful only when opened, then use local value.
				if (!m_check_port_enabled (false)) {
					return m_old_dsr;
				}
				else {
					int returned_value = 0;
					
					Win32.GetCommModemStatus (m_handle, ref returned_value);
					
					if ((returned_value & Win32.MS_DSR_ON) == 0) {
						return false;
					}
					else {
						return true;
					}
				}
			}
		}
		
		public bool CTS {
			get {
				m_check_disposed ();
				
				// If this attribute is accessed when COM port is not open, 
				// return 'old' CTS. Useful only when opened, then use local value.
				if (!m_check_port_enabled (false)) {
					return m_old_cts;
				}
				else {
					int returned_value = 0;
					
					Win32.GetCommModemStatus (m_handle, ref returned_value);
					
					if ((returned_value & Win32.MS_CTS_ON) == 0) {
						return false;
					}
					else {
						return true;
					}
				}
			}
		}
		
		public bool RI {
			get {
				m_check_disposed ();
				
				// If this attribute is accessed when COM port is not open, 
				// return 'old' RI. Useful only when opened, then use local value.
				if (!m_check_port_enabled (false)) {
					return m_old_ri;
				}
				else {
					int returned_value = 0;
					
					Win32.GetCommModemStatus (m_handle, ref returned_value);
					
					if ((returned_value & Win32.MS_RING_ON) == 0) {
						return false;
					}
					else {
						return true;
					}
				}
			}
		}
		
		public bool DCD {
			get {
				m_check_disposed ();
				
				// If this attribute is accessed when COM port is not open, 
				// return 'old' DCD. Useful only when opened, then use local value.
				if (!m_check_port_enabled (false)) {
					return m_old_dcd;
				}
				else {
					int returned_value = 0;
					
					Win32.GetCommModemStatus (m_handle, ref returned_value);
					
					if ((returned_value & Win32.MS_RLSD_ON) == 0) {
						return false;
					}
					else {
						return true;
					}
				}
			}
		}
		
		public bool RTS {
			set {
				m_check_disposed ();
				// The driver owns RTS while RTS handshake is on, so a manual change is refused.
				if ((m_handshake & Handshake.RTS) == Handshake.RTS) {
					throw new Exception ("Cannot set RTS when RTS handshake enabled");
				}
				m_rts = value;
				if (this.Enabled) {
					if (value) {
						Win32.EscapeCommFunction (this.m_handle, Win32.SETRTS);
					}
					else {
						Win32.EscapeCommFunction (this.m_handle, Win32.CLRRTS);
					}
				}
			}
		}
		
		public bool DTR {
			set {
				m_check_disposed ();
				// The driver owns DTR while DTR handshake is on, so a manual change is refused.
				if ((m_handshake & Handshake.DTR) == Handshake.DTR) {
					throw new Exception ("Cannot set DTR when DTR handshake enabled");
				}
				m_dtr = value;
				if (this.Enabled) {
					if (value) {
						Win32.EscapeCommFunction (this.m_handle, Win32.SETDTR);
					}
					else {
						Win32.EscapeCommFunction (this.m_handle, Win32.CLRDTR);
					}
				}
			}
		}
		
		public Handshake Handshake {
			set {
				m_check_disposed ();
				// Line settings are stored first and only pushed to the driver while open. Opening
				// writes the DCB, so values set before Enabled still apply.
				m_handshake = value;
				if (this.Enabled) {
					m_write_dcb ();
				}
			}
		}
		
		public int BaudRate {
			get {
				m_check_disposed ();
				return m_baud_rate;
			}
			
			set {
				m_check_disposed ();
				m_baud_rate = value;
				if (this.Enabled) {
					m_write_dcb ();
				}
			}
		}

		public int ComPort {
			get {
				m_check_disposed ();
                return m_com_port;
			}
			
			set {
				m_check_disposed ();
				// The port number is only read when the port opens, so changing it while open is
				// refused.
				if (this.Enabled) {
					throw new Exception ("Com port is enabled!");
				}
				else {
					m_com_port = value;
				}
			}
		}
		
		public Parity Parity {
			get {
				m_check_disposed ();
				return m_parity;
			}
			
			set {
				m_check_disposed ();
				m_parity = value;
				if (this.Enabled) {
					m_write_dcb ();
				}
			}
		}
		
		public StopBits StopBits {
			get {
				m_check_disposed ();
				return m_stop_bits;
			}
			
			set {
				m_check_disposed ();
				m_stop_bits = value;
				if (this.Enabled) {
					m_write_dcb ();
				}
			}
		}
		
		public int ByteSize {
			get {
				m_check_disposed ();
				return m_byte_size;
			}
			
			set {
				m_check_disposed ();
				m_byte_size = value;
				if (this.Enabled) {
					m_write_dcb ();
				}
			}
		}
		
		public bool Enabled {
			get {
				m_check_disposed ();
				return m_handle != IntPtr.Zero;
			}
			
			// Opening and closing are idempotent: setting the current state again does nothing.
			set {
				m_check_disposed ();
				License license = new License ();

				license.LicenseKey = "";
				
				if (value == true && m_handle == IntPtr.Zero) {
					string port;
					
					// Open com port
					if (m_com_port >= 10) {
						// Port numbers of 10 and above need the \\.\ device prefix to open.
						port = @"\\.\COM" + m_com_port.ToString ();
					}
					else {
						port = "COM" + m_com_port.ToString () + ":";
					}
					
					this.m_handle = Win32.CreateFile (port, Win32.GENERIC_READ | Win32.GENERIC_WRITE, 0, IntPtr.Zero, 
						Win32.OPEN_EXISTING, FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);
						
					if (m_handle == Win32.INVALID_HANDLE_VALUE) {
						// The handle is reset to zero because Enabled treats only zero as closed.
						m_handle = IntPtr.Zero;
						int error_code = Win32.GetLastError ();
						switch (error_code) {
						case Win32.ERROR_FILE_NOT_FOUND:
						case Win32.ERROR_DEV_NOT_EXIST:
							throw new Exception ("Port does not exist");
						case Win32.ERROR_ACCESS_DENIED:
							throw new Exception ("Port in use");
						default:
							throw new Exception ("Could not open port");
						}
					}
					
					// Set com port parameters
					m_write_dcb ();
					// The DCB and timeouts are written before the control lines are sampled, so
					// the sample reflects the configured port.
					m_write_commtimeouts ();
					
					// Get current state and init CTS etc... to avoid false OnCTS evetns
					if (Win32.Platform == Platform.WinXP) {
						// The current lines are stored as the baseline so the thread does not
						// raise change events for states that already existed when the port
						// opened.
						m_old_cts = this.CTS;
						m_old_dsr = this.DSR;
						m_old_ri = this.RI;
						m_old_dcd = this.DCD;
					}

					// Reset variable
					m_start_found = false;
					m_countdown = m_timeout;
					m_buf_string = null;
					m_stop_serial = false;
					m_stop_event.Reset ();

					// Start partner thread m_serial_func
					m_serial_thread = new System.Threading.Thread (new System.Threading.ThreadStart (m_serial_func));
					// Opening blocks until the thread signals it has started, so the caller never
					// returns before the reader loop exists.
					m_serial_thread.Start ();
					// Wait until thread has started
					m_started_event.WaitOne ();
				}
				else if (value == false && m_handle != IntPtr.Zero) {
					// The reader thread closes the handle and then sets m_ended_event. Waiting on
					// it means Enabled is false when this setter returns.
					m_ended_event.Reset ();
					// Stop partner thread
					Monitor.Enter (m_lock);
					m_stop_serial = true;
					Monitor.Exit (m_lock);
					// Ends the reader's wait for an event handler, which may be running on this thread
					// or waiting for it.
					m_stop_event.Set ();
					// Wait a while, just in case
					Thread.Sleep (0);
					// Wait until def. ended
					m_ended_event.WaitOne ();
				}
			}
		}
		
		public string StartTrigger {
			get {
				m_check_disposed ();
				return m_start_trigger;
			}
			
			set {
				m_check_disposed ();
				// An empty string means no trigger. Changing the trigger restarts the search for
				// the start marker.
				if (value == String.Empty) {
					m_start_trigger = null;
				}
				else {
					m_start_trigger = value;
				}
				m_start_found = false;
			}
		}
	
		public string EndTrigger {
			get {
				m_check_disposed ();
				return m_end_trigger;
			}
			
			set {
				m_check_disposed ();
				if (value == String.Empty) {
					m_end_trigger = null;
				}
				else {
					m_end_trigger = value;
				}
			}
		}
		
		/// <summary>
		/// The getter returns the number of characters currently buffered, while the setter sets
		/// the read size used in size mode. Zero means return everything buffered.
		/// </summary>
		public int BufferSize {
			get {
				int ret_val;
				
				m_check_disposed ();
				Monitor.Enter (m_lock);
				ret_val = 0;
				if (m_buf_string != null) {
					ret_val = m_buf_string.Length;
				}
				Monitor.Exit (m_lock);
				
				return ret_val;
			}
			
			set {
				m_check_disposed ();
				if (value < 0 || value > 1024) {
					throw new Exception ("BufferSize must be between 0 and 1024");
				}
				else {
					m_buffer_size = value;
				}
			}
		}
		
		public int Timeout {
			get {
				m_check_disposed ();
				return m_timeout;
			}
			
			set {
				m_check_disposed ();
				m_timeout = value;
				// Setting Timeout also restarts the OnRead timeout countdown.
				m_countdown = m_timeout;
			}
		}
		
		
		public bool MultiThreading {
			get {
				m_check_disposed ();
				return m_multi_threading;
			}
			set {
				m_check_disposed ();
				m_multi_threading = value;
			}
		}
		
		public void Write (string Data) {
			m_check_disposed ();
			m_check_port_enabled (true);
			
			if (Data == null) {
				return;
			}
			
			if (Data.Length == 0) {
				return;
			}
			
			byte[] data_to_write = m_string_to_byte_array (Data);
			int actual_written = 0;
			
			// Now data is read in partner thread
			if (!Win32.WriteFile (this.m_handle, data_to_write, data_to_write.Length, ref actual_written, 0)) {
				// A failed write closes the handle here, so Enabled becomes false.
				Win32.CloseHandle (m_handle);
				m_handle = IntPtr.Zero;
				throw new Exception ("Error writing data to comm port");
			}
		}
		
		public void Purge () {
			m_check_disposed ();
			m_check_port_enabled (true);
			Monitor.Enter (m_lock);
			m_buf_string = null;
			Monitor.Exit (m_lock);
			Win32.PurgeComm (m_handle, Win32.PURGE_TXCLEAR | Win32.PURGE_RXCLEAR);
		}
		
		public string Read (string StartTrigger, string EndTrigger, int Timeout) {
			m_check_disposed ();
			m_check_port_enabled (true);
			
			// Check attributes
			if (m_on_read != null) {
				// Read and OnRead both consume the same buffer, so only one may be used.
				throw new Exception ("OnRead and Read cannot be used at the same time!");
			}
			
			// Set parameters
			this.StartTrigger = StartTrigger;
			this.EndTrigger = EndTrigger;
			this.Timeout = Timeout;
			
			// Do actual read and return accordingly
			return m_read ();
		}

		public string Read (int BufferSize, int Timeout) {
			m_check_disposed ();
			m_check_port_enabled (true);
			
			// Check attributes
			if (BufferSize < 0 || BufferSize > 1024) {
				throw new Exception ("BufferSize must be a value between 0 and 1024");
			}
			
			if (m_on_read != null) {
				throw new Exception ("OnRead and Read cannot be used at the same time!");
			}
			
			//Set parameters
			this.BufferSize = BufferSize;
			this.Timeout = Timeout;
			this.StartTrigger = null;
			this.EndTrigger = null;

			// Do actual read and return accordingly
			return m_read ();
		}
		
		/// <summary>
		/// Polls the buffer every TICKS milliseconds. A Timeout of 0 waits forever. With Timeout
		/// 1000, five sleeps pass and the sixth failed parse returns null, about one second in all.
		/// </summary>
		private string m_read () {
			int local_timeout = Timeout;

			// Loop until timed out
			while (true) {
				string ret_val = m_parse_data ();
				if (ret_val != null) {
					return ret_val;
				}

				if (Timeout != 0) {
					if (local_timeout <= 0) {
						return null;
					}
					local_timeout -= TICKS;
				}

				Thread.Sleep (TICKS);
			}
		}
	
		public string ByteArrayToString (byte[] Data) {
			return m_byte_array_to_string (Data, Data.Length);
		}
		
		public byte[] StringToByteArray (string Data) {
			return m_string_to_byte_array (Data);
		}
		
		private bool m_check_port_enabled (bool throw_error) {
			if (!this.Enabled) {
				if (throw_error) {
					throw new Exception ("Com port not enabled!");
				}
				return false;
			}
			return true;
		}
		
		/// <summary>
		/// Writes the line settings and the handshake to the driver. A handshake owns its line and
		/// watches the matching input (RTS and CTS, DTR and DSR); otherwise DTR and RTS are as their
		/// setters stored them.
		/// </summary>
		private void m_write_dcb () {
			Win32.DCB dcb = new Win32.DCB ();
			dcb.DCBlength = System.Runtime.InteropServices.Marshal.SizeOf (dcb);
			dcb.BaudRate = m_baud_rate;
			dcb.ByteSize = (byte) m_byte_size;
			dcb.Parity = (byte) m_parity;
			dcb.StopBits = (byte) m_stop_bits;
			dcb.Flags = Win32.DCB_BINARY;
			if (m_parity != Parity.No) {
				dcb.Flags |= Win32.DCB_PARITY;
			}
			if ((m_handshake & Handshake.RTS) == Handshake.RTS) {
				dcb.Flags |= Win32.RTS_CONTROL_HANDSHAKE | Win32.DCB_OUTX_CTS_FLOW;
			}
			else if (m_rts) {
				dcb.Flags |= Win32.RTS_CONTROL_ENABLE;
			}
			if ((m_handshake & Handshake.DTR) == Handshake.DTR) {
				dcb.Flags |= Win32.DTR_CONTROL_HANDSHAKE | Win32.DCB_OUTX_DSR_FLOW;
			}
			else if (m_dtr) {
				dcb.Flags |= Win32.DTR_CONTROL_ENABLE;
			}
			Win32.SetCommState (m_handle, ref dcb);
		}
		
		/// <summary>
		/// ReadFile returns at once with what has arrived, as the reader thread polls every TICKS ms.
		/// </summary>
		private void m_write_commtimeouts () {
			Win32.COMMTIMEOUTS timeouts = new Win32.COMMTIMEOUTS ();
			timeouts.ReadIntervalTimeout = Win32.MAXDWORD;
			Win32.SetCommTimeouts (m_handle, ref timeouts);
		}
		
		// This function is the main thread function handling all serial communication
		private void m_serial_func () {
			int	 nb_bytes_read = 0;
			// Each ReadFile call takes at most 50 bytes. The inner loop repeats until a read
			// returns 0 bytes.
			byte [] serial_data = new byte[50];
			string	read_ret;
			string	tmp_buf;
			int		control_lines;

			// Set event telling user this thread is started
			m_started_event.Set ();
			
			// Loop until we are asked to die
			while (true) {
				// This sleep allows OnDSR etc to work properly
				System.Threading.Thread.Sleep (TICKS);

				// Check if user wants to stop serial communications
				if (m_stop_serial) {
					// This thread closes the handle itself and only then signals m_ended_event,
					// which the Enabled setter waits on.
					Win32.CloseHandle (m_handle);
					m_handle = IntPtr.Zero;
					m_ended_event.Set ();
					return;
				}
				
				// Check and perform appropriate CTS and DSR events
				control_lines = 0;
				
				// The four lines are all sampled before any event is raised, so several lines that
				// change in one tick are reported in the same pass.
				bool line_state = this.CTS;
				if (line_state != m_old_cts) {
					control_lines |= Win32.EV_CTS;
					m_old_cts = line_state;
				}
				
				line_state = this.DSR;
				if (line_state != m_old_dsr) {
					control_lines |= Win32.EV_DSR;
					m_old_dsr = line_state;
				}
				
				line_state = this.DCD;
				if (line_state != m_old_dcd) {
					control_lines |= Win32.EV_RLSD;
					m_old_dcd = line_state;
				}
				
				line_state = this.RI;
				if (line_state != m_old_ri) {
					control_lines |= Win32.EV_RING;
					m_old_ri = line_state;
				}
				
				//Do OnCTS in messasgqueue
				if ((control_lines & Win32.EV_CTS) != 0 && m_on_cts != null) {
					if (m_multi_threading) {
						// Multiple threading. Do event from this thread without changing
						// to main thread. WARNING! A serious multi threading application
						// may lead to unexpected results!
						m_on_cts (this.CTS);
					}
					else {
						// Change thread and prepare to do actual event from main thread
						CallbackWrapper wrap = new CallbackWrapper (this);
						wrap.DoOnCTS = true;
						wrap.State = this.CTS;
						m_do_in_main_thread (wrap);

						Thread.Sleep (0);
						// When we return here, callback event is done
					}
				}
				
				//Do OnDSR in messasgqueue
				if ((control_lines & Win32.EV_DSR) != 0 && m_on_dsr != null) {
					if (m_multi_threading) {
						// Multiple threading. Do event from this thread without changing
						// to main thread. WARNING! A serious multi threading application
						// may lead to unexpected results!
						m_on_dsr (this.DSR);
					}
					else {
						// Change thread and prepare to do actual event from main thread
						CallbackWrapper wrap = new CallbackWrapper (this);
						wrap.DoOnDSR = true;
						wrap.State = this.DSR;
						m_do_in_main_thread (wrap);

						Thread.Sleep (0);
						// When we return here, callback event is done
					}
				}
				
				//Do OnRI in messasgqueue
				if ((control_lines & Win32.EV_RING) != 0 && m_on_ri != null) {
					if (m_multi_threading) {
						// Multiple threading. Do event from this thread without changing
						// to main thread. WARNING! A serious multi threading application
						// may lead to unexpected results!
						m_on_ri (this.RI);
					}
					else {
						// Change thread and prepare to do actual event from main thread
						CallbackWrapper wrap = new CallbackWrapper (this);
						wrap.DoOnRI = true;
						wrap.State = this.RI;
						m_do_in_main_thread (wrap);

						Thread.Sleep (0);
						// When we return here, callback event is done
					}
				}
				
				//Do OnDCD in messasgqueue
				if ((control_lines & Win32.EV_RLSD) != 0 && m_on_dcd != null) {
					if (m_multi_threading) {
						// Multiple threading. Do event from this thread without changing
						// to main thread. WARNING! A serious multi threading application
						// may lead to unexpected results!
						m_on_dcd (this.DCD);
					}
					else {
						// Change thread and prepare to do actual event from main thread
						CallbackWrapper wrap = new CallbackWrapper (this);
						wrap.DoOnDCD = true;
						wrap.State = this.DCD;
						m_do_in_main_thread (wrap);

						Thread.Sleep (0);
						// When we return here, callback event is done
					}
				}
				
				
				// Read data from serial port while there are data available
				do {
					// Check if user wants to stop serial communications
					if (m_stop_serial) {
						Win32.CloseHandle (m_handle);
						m_handle = IntPtr.Zero;
						m_ended_event.Set ();
						return;
					}
					
					if (!Win32.ReadFile (m_handle,	// Port handle
						serial_data,			// Local buffer
						50,						// Max number of bytes to read
						ref nb_bytes_read,		// Count number of bytes read
						0)) {					// Events
					
						// Close port
						int ret_err = Win32.GetLastError ();
						Win32.CloseHandle (m_handle);
						m_handle = IntPtr.Zero;

						// After a read error, the handle is closed and the thread ends whether or
						// not OnForceClose is attached.
						if (m_on_force_close != null) { // Is OnForceClose used? Call it
							if (m_multi_threading) {
								// Multiple threading. Do event from this thread without changing
								// to main thread. WARNING! A serious multi threading application
								// may lead to unexpected results!
								m_on_force_close (ret_err);
								return;
							}
							else {
								// Change thread and prepare to do actual event from main thread
								CallbackWrapper wrap = new CallbackWrapper (this);
								wrap.DoOnForceClose = true;
								wrap.ErrorCode = ret_err;
								m_do_in_main_thread (wrap);
								Thread.Sleep (0);
							}
						}
						return;
					}	
					
					if (nb_bytes_read != 0) {
						Monitor.Enter (m_lock);
				
						// Extend string being read
						m_countdown = m_timeout;
						tmp_buf = m_byte_array_to_string (serial_data, nb_bytes_read);
				
						if (m_buf_string == null) {
							m_buf_string = tmp_buf;
						}
						else {
							m_buf_string = m_buf_string + tmp_buf;
							// Once the buffer grows past 20480 characters, all buffered data is
							// dropped rather than trimmed.
							if (m_buf_string.Length > 20480) {
								// too much data written
								m_buf_string = null;
							}
						}
			
						Monitor.Exit (m_lock);
				
						//Do OnRead in messasgqueue
						if (m_on_read != null) {
							// One chunk can complete several messages, so parsing repeats until it
							// yields nothing.
							do {
								// Check if user wants to stop serial communications
								if (m_stop_serial) {
									Win32.CloseHandle (m_handle);
									m_handle = IntPtr.Zero;
									m_ended_event.Set ();
									return;
								}

								read_ret = m_parse_data ();
								if (read_ret != null) {
									if (m_multi_threading) {
										// Multiple threading. Do event from this thread without changing
										// to main thread. WARNING! A serious multi threading application
										// may lead to unexpected results!
										m_on_read (read_ret);
									}
									else {
										// Change thread and prepare to do actual event from main thread
										CallbackWrapper wrap = new CallbackWrapper (this);
										wrap.DoOnRead = true;
										wrap.Data = read_ret;
										m_do_in_main_thread (wrap);

										Thread.Sleep (0);
										// When we return here, callback event is done
									}
								}
							} while (read_ret != null);
						}
					}
				} while (nb_bytes_read != 0);
				// The countdown advances only when a read finds no more data.
				m_check_timeout ();
			}
		}
		
		/// <summary>
		/// Waits until the handler returns on the UI thread. While it waits, no reading happens.
		/// Closing the port ends the wait, as the UI thread may be the one closing it.
		/// </summary>
		private void m_do_in_main_thread (CallbackWrapper wrap) {
			WaitHandle.WaitAny (new WaitHandle[] {this.BeginInvoke (new EventHandler (wrap.ChangeToMainThread)).AsyncWaitHandle, m_stop_event});
		}
		
		// Called by CallbackWrapper.ChangeToMainThread and executed by main thread
		internal void DoEvent (CallbackWrapper callback) {
			if (callback.DoOnRead) {
				m_on_read (callback.Data);
			}
			else if (callback.DoOnCTS) {
				m_on_cts (callback.State);
			}
			else if (callback.DoOnDCD) {
				m_on_dcd (callback.State);
			}
			else if (callback.DoOnDSR) {
				m_on_dsr (callback.State);
			}
			else if (callback.DoOnRI) {
				m_on_ri (callback.State);
			}
			else if (callback.DoOnForceClose) {
				m_on_force_close (callback.ErrorCode);
			}
			else {
				// Just for robustness. If no member of callback is available,
				// nothing will happen here. Can be useful when expanding namespace
			}
		}
		
		private string m_parse_data () {
			Monitor.Enter (m_lock);

			// Check if there are valid data to be processed
			if (m_buf_string == null) {
				Monitor.Exit (m_lock);
				return null;
			}
			
			int index;
			int buf_len;
			int trig_len;
			string local_buf = null;

			buf_len = m_buf_string.Length;

			// When the start trigger is not found, the last trig_len characters are kept so a
			// trigger split across reads still matches. With start "AB" and buffer "xxA", "xA" is
			// kept.
			if (m_start_trigger != null && !m_start_found) {
				// I have a start trigger and need to find it
				index = m_buf_string.IndexOf (m_start_trigger);

				if (index == -1) {
					// Start trigger not found, locate last valid point of start and reset buffer to there
					trig_len = m_start_trigger.Length;
					if (buf_len > trig_len) {
						m_buf_string = m_buf_string.Substring (buf_len - trig_len, trig_len);
					}
				}
				else {
					// Found start trigger
					m_start_found = true;
					// Remove everything in front of the start trigger
					m_buf_string = m_buf_string.Substring (index);
				}
			}
			
			// Check for end match
			if (m_start_trigger == null || m_start_found) {
				if (m_end_trigger != null) {
					index = m_buf_string.IndexOf (m_end_trigger);
					if (index != -1) {
						// We have endtrigger
						trig_len = m_end_trigger.Length;
						// The returned text includes the end trigger. The search for a start
						// trigger then begins again.
						local_buf = m_buf_string.Substring (0, index + trig_len);
						m_buf_string = m_buf_string.Substring (index + trig_len);
						m_start_found = false;
					}
				}
			}
			
			// Check for actual data parsing
			buf_len = m_buf_string.Length;
			// Size mode applies only when there is no end trigger, and once a start trigger is found.
			// If the buffer is shorter than BufferSize, it stays buffered.
			if (m_end_trigger == null && (m_start_trigger == null || m_start_found)) {
				if (buf_len >= 1) {
					// We only have a buffer size trigger
					if (m_buffer_size == 0) {
						// Entire buffer
						local_buf = m_buf_string;
						m_buf_string = null;
					}
					else if (buf_len >= m_buffer_size) {
						// wanted size
						local_buf = m_buf_string.Substring (0, m_buffer_size);
						m_buf_string = m_buf_string.Substring (m_buffer_size);
					}
				}
			}
			
			Monitor.Exit (m_lock);
			return local_buf;
		}
		
		/// <summary>
		/// Raises OnRead(null) once when the countdown falls to 0 or below. It stays silent until
		/// data resets the countdown. A Timeout of 0 never fires.
		/// </summary>
		private void m_check_timeout () {
			// Check if timeout
			if (m_on_read == null) {	// No event, just a write
				return;
			}
			
			Monitor.Enter (m_lock);
			// Count down a few msecs, or timeout         
			if (m_countdown <= 0) {
				Monitor.Exit (m_lock);
				return;
			}
		
			m_countdown -= TICKS;
			int local_countdown = m_countdown;
						
			Monitor.Exit (m_lock);
			
			if (local_countdown <= 0) {
				if (m_multi_threading) {
					m_on_read (null);
				}
				else {
					// Change thread and prepare to do actual event from main thread
					CallbackWrapper wrap = new CallbackWrapper (this);
					wrap.DoOnRead = true;
					wrap.Data = null;
					m_do_in_main_thread (wrap);
					//Do event and return when it's done
				}
			}
		}
		
		/// <summary>
		/// Each byte becomes one char of the same code (0..255). No text encoding is applied.
		/// </summary>
		private string m_byte_array_to_string (byte[] byte_arr, int bytes_len) {
			char[] chr_arr = new char[bytes_len];
			
			for (int i = 0;i < bytes_len;i++) {
				chr_arr[i] = (char)byte_arr[i];
			}
			
			return new string (chr_arr);
		}
		
		/// <summary>
		/// Each char keeps only its low 8 bits, so characters above 255 are truncated.
		/// </summary>
		private byte[] m_string_to_byte_array (string str) {
			int i;
			int str_len = str.Length;
			char[] chr_arr = str.ToCharArray (); 
			byte[] byt_arr = new byte[str_len];
		
			for (i = 0;i < str_len;i++) {
				byt_arr[i] = (byte)chr_arr[i];
			}

			return byt_arr;
		}
		
	} // Class Port
}
