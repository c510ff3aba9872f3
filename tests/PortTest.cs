using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit;

namespace SerialNET.Tests {
	// License's flag and the stand-in's ports are shared by the whole process: these tests take turns.
	[CollectionDefinition ("License", DisableParallelization = true)]
	public class LicenseCollection {
	}

	/// <summary>
	/// Each test gets its own stand-in folder with COM1 present, and starts behind the licence
	/// check as a caller's valid key leaves it.
	/// </summary>
	[Collection ("License")]
	public abstract class PortTest : IDisposable {
		protected static readonly FieldInfo LicenseValid =
			typeof (License).GetField ("m_license_key_valid", BindingFlags.NonPublic | BindingFlags.Static);
		protected readonly string Folder = Path.Combine (Path.GetTempPath (), Guid.NewGuid ().ToString ());
		private readonly List<Port> m_ports = new List<Port> ();

		protected PortTest () {
			Directory.CreateDirectory (Folder);
			File.WriteAllText (Path.Combine (Folder, "COM1"), "");
			Environment.SetEnvironmentVariable ("SERIAL_STUB_DIR", Folder);
			LicenseValid.SetValue (null, true);
		}

		public void Dispose () {
			foreach (Port port in m_ports) {
				port.Dispose ();
			}
			LicenseValid.SetValue (null, false);
			Directory.Delete (Folder, true);
		}

		/// <summary>
		/// A Port on COM1 whose events run on the reader thread, opened unless told otherwise.
		/// </summary>
		protected Port Open (bool enabled = true) {
			Port port = new Port ();
			m_ports.Add (port);
			port.MultiThreading = true;
			if (enabled) {
				port.Enabled = true;
			}
			return port;
		}

		protected static bool WaitFor (Func<bool> condition) {
			for (int waited = 0; waited < 3000 && !condition (); waited += 20) {
				Thread.Sleep (20);
			}
			return condition ();
		}
	}
}
