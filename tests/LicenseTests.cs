/*
 * Clears the licence flag, then checks that an empty key and a key whose checksum digits do not
 * match both throw the expiry message, and that opening a port throws the same message and leaves
 * it closed.
 */
using System;
using Xunit;

namespace SerialNET.Tests {
	public class LicenseTests : PortTest {
		[Fact]
		public void KeysThatFailTheCheckAndOpeningWithoutAKeyAreRefused () {
			LicenseValid.SetValue (null, false);
			License license = new License ();

			Assert.StartsWith ("License key has expired", Assert.Throws<Exception> (() => license.LicenseKey = "").Message);
			// 36 characters, but the checksum digits do not match the sum of the first 32
			Assert.StartsWith ("License key has expired",
				Assert.Throws<Exception> (() => license.LicenseKey = new string ('0', 36)).Message);

			Port port = Open (false);
			Assert.StartsWith ("License key has expired", Assert.Throws<Exception> (() => port.Enabled = true).Message);
			Assert.False (port.Enabled);
		}
	}
}
