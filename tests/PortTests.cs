/*
 * Drives Port through opening, line control, reading, writing, failure and disposal, with each
 * test using COM files in its own temp folder. The tests depend on the port echoing back: bytes
 * written come back as received data, raising RTS makes CTS and RI read true, and raising DTR
 * makes DSR and DCD read true. Event tests attach handlers first, then poll with WaitFor, and lock
 * the shared lists because the handlers run on the reader thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SerialNET.Tests {
	public class PortTests : PortTest {
		[Fact]
		public void OpensTheNumberedPortAndCloseFreesIt () {
			File.WriteAllText (Path.Combine (Folder, "COM12"), "");
			Port port = Open (false);
			port.ComPort = 12;
			port.Enabled = true;
			Assert.True (port.Enabled);
			// Changing ComPort while the port is enabled throws this exact message.
			Assert.Equal ("Com port is enabled!", Assert.Throws<Exception> (() => port.ComPort = 1).Message);

			port.Enabled = false;
			Assert.False (port.Enabled);
			// A second Port can open COM12 once the first has set Enabled to false, which shows
			// that closing releases the device.
			Port again = Open (false);
			again.ComPort = 12;
			again.Enabled = true;
			Assert.True (again.Enabled);
		}

		[Fact]
		public void OpeningAMissingOrBusyPortAndUsingAClosedPortAreRefused () {
			Port port = Open ();
			// A second Port on COM1 is refused while the first still holds it; Open has already
			// added that Port to m_ports, so it is still disposed afterwards.
			Assert.Equal ("Port in use", Assert.Throws<Exception> (() => Open ()).Message);
			Port missing = Open (false);
			// The folder has no COM2 file, so opening this port fails.
			missing.ComPort = 2;
			Assert.Equal ("Port does not exist", Assert.Throws<Exception> (() => missing.Enabled = true).Message);

			// A port whose open failed refuses writes, both forms of Read and Purge with the same
			// message.
			Assert.Equal ("Com port not enabled!", Assert.Throws<Exception> (() => missing.Write ("a")).Message);
			Assert.Equal ("Com port not enabled!", Assert.Throws<Exception> (() => missing.Read ("", "\r\n", 0)).Message);
			Assert.Equal ("Com port not enabled!", Assert.Throws<Exception> (() => missing.Read (0, 0)).Message);
			Assert.Equal ("Com port not enabled!", Assert.Throws<Exception> (() => missing.Purge ()).Message);
		}

		[Fact]
		public void HandshakeIsWrittenOnOpenAndOnChange () {
			Port port = Open (false);
			// Set while the port is closed, the DTR handshake is applied on open and the echoed
			// DSR reads true; clearing the handshake while open drops DSR at once.
			port.Handshake = Handshake.DTR;
			port.Enabled = true;
			Assert.True (port.DSR);

			port.Handshake = Handshake.None;
			Assert.False (port.DSR);
		}

		[Fact]
		public void ControlLinesApplyOnOpenOrAtOnceAndAreRefusedUnderTheirHandshake () {
			Port port = Open (false);
			// RTS set before open is applied on open: CTS and RI follow it, while DSR stays false
			// until DTR is raised.
			port.RTS = true;
			port.Enabled = true;
			Assert.True (port.CTS);
			Assert.True (port.RI);
			Assert.False (port.DSR);

			port.DTR = true;
			Assert.True (port.DSR);
			Assert.True (port.DCD);

			// With both handshakes on, setting either line by hand throws.
			port.Handshake = Handshake.RTS | Handshake.DTR;
			Assert.Equal ("Cannot set RTS when RTS handshake enabled", Assert.Throws<Exception> (() => port.RTS = false).Message);
			Assert.Equal ("Cannot set DTR when DTR handshake enabled", Assert.Throws<Exception> (() => port.DTR = false).Message);
		}

		[Fact]
		public void ModemLineChangesRaiseEventsTogetherAndTheLastValueStaysWhenClosed () {
			Port port = Open ();
			var seen = new List<string> ();
			var times = new Dictionary<string, long> ();
			Stopwatch clock = Stopwatch.StartNew ();
			port.OnCTS += state => { lock (seen) { seen.Add ("CTS " + state); } };
			port.OnRI += state => { lock (seen) { seen.Add ("RI " + state); } };
			port.OnDSR += state => { lock (seen) { seen.Add ("DSR " + state); times["DSR"] = clock.ElapsedMilliseconds; } };
			port.OnDCD += state => { lock (seen) { seen.Add ("DCD " + state); times["DCD"] = clock.ElapsedMilliseconds; } };

			// Raising DTR changes both DSR and DCD, so exactly two events are expected.
			port.DTR = true;
			Assert.True (WaitFor (() => { lock (seen) { return seen.Count == 2; } }));
			// DSR and DCD changed together: one pass of the reader reports both.
			Assert.True (Math.Abs (times["DCD"] - times["DSR"]) < 100);
			port.RTS = true;
			Assert.True (WaitFor (() => { lock (seen) { return seen.Count == 4; } }));
			// Within each pass DSR comes before DCD and CTS before RI, and the DTR pair comes
			// before the RTS pair.
			Assert.Equal (new[] { "DSR True", "DCD True", "CTS True", "RI True" }, seen);

			port.Enabled = false;
			// After closing, the four line properties still return the last values seen rather
			// than false.
			Assert.True (port.CTS && port.DSR && port.RI && port.DCD);
		}

		[Fact]
		public void WriteSendsLowBytesNothingForEmptyAndClosesThePortWhenItFails () {
			Port port = Open ();
			// Null and empty writes send nothing, so a 400 ms read gets null.
			port.Write (null);
			port.Write ("");
			Assert.Null (port.Read (0, 400));

			port.Write ("a\u0142\u00ff");
			Assert.Equal ("aB\u00ff", port.Read (0, 1000));

			// With the device file gone, the next write both throws and closes the port.
			File.Delete (Path.Combine (Folder, "COM1"));
			Assert.Equal ("Error writing data to comm port", Assert.Throws<Exception> (() => port.Write ("a")).Message);
			Assert.False (port.Enabled);
		}

		[Fact]
		public void FramedReadReturnsEachMessageFromStartThroughEndTrigger () {
			Port port = Open ();
			port.Write ("noise-START");
			// Only "START" has arrived, not the whole start trigger, so nothing is returned within
			// 400 ms, yet the partial match is kept for the next read.
			Assert.Null (port.Read ("STARTER", "\r\n", 400));
			// The start trigger, split across two writes, still matches.
			port.Write ("ER1\r\nSTARTER2\r\n");
			Assert.Equal ("STARTER1\r\n", port.Read ("STARTER", "\r\n", 1000));
			Assert.Equal ("STARTER2\r\n", port.Read ("STARTER", "\r\n", 1000));
			Assert.Null (port.Read ("STARTER", "\r\n", 200));
			// Without an end trigger nothing is returned before the start trigger arrives.
			port.Write ("noise");
			// Text before the start trigger is dropped, and with an empty end trigger the next
			// read returns everything from "AB" on, giving "ABcd" without the earlier noise.
			Assert.Null (port.Read ("AB", "", 400));
			port.Write ("ABcd");
			Assert.Equal ("ABcd", port.Read ("AB", "", 1000));

			// Once any OnRead handler is attached, both Read forms throw.
			port.OnRead += data => { };
			Assert.Equal ("OnRead and Read cannot be used at the same time!",
				Assert.Throws<Exception> (() => port.Read ("", "\r\n", 200)).Message);
			Assert.Equal ("OnRead and Read cannot be used at the same time!",
				Assert.Throws<Exception> (() => port.Read (0, 200)).Message);
		}

		[Fact]
		public void SizedReadReturnsTheSizeAskedOrAllBuffered () {
			Port port = Open ();
			port.Write ("abcdef");
			// A size of 4 returns exactly four chars and leaves two buffered; a size of 0 returns
			// everything buffered.
			Assert.Equal ("abcd", port.Read (4, 1000));
			Assert.Equal (2, port.BufferSize);
			Assert.Equal ("ef", port.Read (0, 1000));

			// Sizes of 1025 and -1 are refused by Read, and BufferSize refuses 1025.
			Assert.Throws<Exception> (() => port.Read (1025, 0));
			Assert.Throws<Exception> (() => port.Read (-1, 0));
			Assert.Throws<Exception> (() => port.BufferSize = 1025);
		}

		[Fact]
		public void OnReadDeliversEachMessageThenNullOnceAfterTimeout () {
			Port port = Open (false);
			var messages = new List<string> ();
			// EndTrigger and Timeout are set before the handler is attached and before the port
			// opens.
			port.EndTrigger = "\r\n";
			port.Timeout = 400;
			port.OnRead += data => { lock (messages) { messages.Add (data); } };
			port.Enabled = true;

			port.Write ("one\r\ntwo\r\n");
			// Three deliveries are expected: the two messages, then null once 400 ms pass with no
			// data; the extra sleep checks that no second null follows.
			Assert.True (WaitFor (() => { lock (messages) { return messages.Count == 3; } }));
			Thread.Sleep (400);
			Assert.Equal (new[] { "one\r\n", "two\r\n", null }, messages);
		}

		[Fact]
		public void ALostDeviceClosesThePortAndRaisesOnForceClose () {
			Port port = Open ();
			// error starts at 0 so WaitFor can tell when the handler has run; by then the port
			// must already be closed.
			int error = 0;
			port.OnForceClose += code => error = code;

			File.Delete (Path.Combine (Folder, "COM1"));
			Assert.True (WaitFor (() => error != 0));
			Assert.Equal (22, error);
			Assert.False (port.Enabled);
		}

		[Fact]
		public void PurgeDropsWhatIsBuffered () {
			Port port = Open ();
			port.Write ("abc");
			Assert.True (WaitFor (() => port.BufferSize == 3));
			port.Write ("def");
			port.Purge ();
			// After Purge the 400 ms read gets nothing, so the bytes that were buffered and the
			// ones just written are both dropped.
			Assert.Null (port.Read (0, 400));
		}

		[Fact]
		public void ConversionsMapBytesToCharsAndBack () {
			Port port = new Port ();
			byte[] bytes = { 0, 65, 128, 255 };
			// Each byte maps to the char with the same code, such as 0x80 to U+0080, and back
			// again.
			Assert.Equal ("\0A\u0080\u00ff", port.ByteArrayToString (bytes));
			Assert.Equal (bytes, port.StringToByteArray ("\0A\u0080\u00ff"));
			port.Dispose ();
		}

		[Fact]
		public void DisposeClosesThePortAndEveryMemberThenThrows () {
			// A Port that never opened disposes without a licence.
			LicenseValid.SetValue (null, false);
			new Port ().Dispose ();
			LicenseValid.SetValue (null, true);

			Port port = Open ();
			port.Dispose ();
			// After Dispose even reading Enabled throws, yet COM1 is free again, because a new
			// Port opens it.
			Assert.Throws<ObjectDisposedException> (() => port.Enabled);
			Assert.Throws<ObjectDisposedException> (() => port.Write ("a"));
			Assert.Throws<ObjectDisposedException> (() => port.BaudRate = 9600);
			Assert.True (Open ().Enabled);
		}

		[Fact]
		public void OnAFormEventsArriveOnTheFormsThread () {
			int form_thread = 0, read_thread = 0, cts_thread = 0;
			Port port = null;
			Form form = new Form ();
			form.Load += (sender, ea) => {
				form_thread = Thread.CurrentThread.ManagedThreadId;
				port = new Port ();
				// The Port joins the form inside Load, on the UI thread, before its handlers are
				// attached and before it opens.
				form.Controls.Add (port);
				port.EndTrigger = "\r\n";
				port.OnRead += data => {
					read_thread = Thread.CurrentThread.ManagedThreadId;
					// Closing from a handler while the reader waits for it.
					if (data == "bye\r\n") {
						port.Enabled = false;
					}
				};
				port.OnCTS += state => cts_thread = Thread.CurrentThread.ManagedThreadId;
				port.Enabled = true;
			};
			// The form runs its message loop on its own STA background thread, so this thread
			// stays free to write to the port and poll.
			Thread ui = new Thread (() => Application.Run (form));
			ui.SetApartmentState (ApartmentState.STA);
			ui.IsBackground = true;
			ui.Start ();

			Assert.True (WaitFor (() => port != null && port.Enabled));
			port.Write ("x\r\n");
			port.RTS = true;
			Assert.True (WaitFor (() => read_thread != 0 && cts_thread != 0));
			port.Write ("bye\r\n");
			Assert.True (WaitFor (() => !port.Enabled));
			// Close has to run on the form's thread, so it goes through Invoke; Join then waits
			// for Application.Run to return.
			form.Invoke (new MethodInvoker (form.Close));
			ui.Join ();
			// Both handlers must have run on the thread that ran Load, not on the reader thread.
			Assert.Equal (form_thread, read_thread);
			Assert.Equal (form_thread, cts_thread);
		}
	}
}
