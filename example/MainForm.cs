using System;
using System.Windows.Forms;

namespace SerialNET.Example {
	/// <summary>
	/// A terminal on one port: each message that OnRead delivers is appended to the box, and Send
	/// writes the typed text followed by "\r\n". Command line: [COM port number] [licence key].
	/// </summary>
	public class MainForm : Form {
		private Port		m_port = new Port ();
		private TextBox		m_received = new TextBox ();
		private TextBox		m_input = new TextBox ();
		private Button		m_send = new Button ();
		private string		m_license_key = null;

		public MainForm (int com_port, string license_key) {
			Text = "SerialNET example: COM" + com_port;
			m_license_key = license_key;
			m_port.ComPort = com_port;

			m_received.Multiline = true;
			m_received.ReadOnly = true;
			m_received.ScrollBars = ScrollBars.Vertical;
			m_received.Dock = DockStyle.Fill;
			m_input.Dock = DockStyle.Bottom;
			m_send.Text = "Send";
			m_send.Dock = DockStyle.Bottom;
			m_send.Click += new EventHandler (m_send_click);
			AcceptButton = m_send;

			// The Port is one of the form's controls, so its events arrive on this form's thread.
			Controls.Add (m_received);
			Controls.Add (m_input);
			Controls.Add (m_send);
			Controls.Add (m_port);
			Load += new EventHandler (m_load);
		}

		private void m_load (object sender, EventArgs ea) {
			try {
				if (m_license_key != null) {
					new License ().LicenseKey = m_license_key;
				}
				m_port.EndTrigger = "\r\n";
				m_port.OnRead += new OnRead (m_read);
				m_port.Enabled = true;
			}
			catch (Exception ex) {
				m_received.AppendText (ex.Message + "\r\n");
			}
		}

		private void m_read (string Data) {
			m_received.AppendText (Data);
		}

		private void m_send_click (object sender, EventArgs ea) {
			try {
				m_port.Write (m_input.Text + "\r\n");
				m_input.Clear ();
				m_input.Focus ();
			}
			catch (Exception ex) {
				m_received.AppendText (ex.Message + "\r\n");
			}
		}

		[STAThread]
		static void Main (string[] args) {
			int com_port = args.Length > 0 ? int.Parse (args[0]) : 1;
			Application.Run (new MainForm (com_port, args.Length > 1 ? args[1] : null));
		}
	}
}
