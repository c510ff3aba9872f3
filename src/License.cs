/*
 * Checks a 36-character license key once per process. Each character is shifted by a per-position
 * table chosen by platform. The first 32 decoded characters are summed and compared with the
 * four-digit number in the last four. The first character then selects a key with no expiry or a
 * dated one. Success is kept in static state, so later calls return at once; any failure throws.
 */
using System;
namespace SerialNET {
	public class License {
		private static bool		m_license_key_valid = false;
		private static License	m_unload_stopper = null;
		
		public License () {
		}
		
		public string LicenseKey {
			set {
				m_test_key (value);
			}
		}
		
		private void m_test_key (string key) {
			if (m_license_key_valid) {
				return;
			}
			
			byte[] de_code_table_win32 = new byte[32];
	
			byte[] de_code_table_wince = new byte[32];
			
			byte[] de_code_table;
			
			if (Win32.Platform == Platform.WinCE) {
				de_code_table = de_code_table_wince;
			}
			else {
				de_code_table = de_code_table_win32;
			}
			
			DateTime now_time = DateTime.Now;
			// Dates become rough day counts (365 per year, 30 per month) that are only compared
			// for order; 2024-03-05 gives 738760+90+5 = 738855.
			long today = now_time.Year * 365 + now_time.Month * 30 + now_time.Day;
			
			if (key.Length == 36) {
				byte[] de_key = new Byte[36];
				Int16 i;
				byte de_byte;
				int check_sum=0;
				char[] chr_key = key.ToCharArray();
				
				// Decode license key
				for (i = 0;i < 36;i++) {
					de_byte = m_de_byte ((byte)chr_key[i], de_code_table[i % 32]);
					de_key[i] = de_byte;
					if (i < 32) {
						check_sum += (de_byte - (byte)'!');  // all first 32 characters makes up checksum
					}
				}
				
				// See if we pass the checksum
				if (check_sum == m_array_to_short (de_key, 32, 4)) {  // o.k. we have a valid key
					if (de_key[0] == (byte)'1') {
						// eternal key
						m_license_key_valid = true;
						m_unload_stopper = this;  // Keep static alive until unloaded
						return;
					}
					else if (de_key[0] == (byte)'0') {
						Int16 year = m_array_to_short(de_key, 1, 4);
						Int16 month = m_array_to_short(de_key, 5, 2);
						Int16 day = m_array_to_short(de_key, 7, 2);
						long key_date = year * 365 + month * 30 + day;
						// A key dated today still passes.
						if (key_date >= today) {
							// key not expired
							m_license_key_valid = true;
							m_unload_stopper = this;  // Keep static alive until unloaded
							return;
						}
					}
				}
			}
			
			// Key length is not 36, the key has expired, or checksum failed
			throw new Exception ("License key has expired. Please visit http://www.serialvendor.example/serialtools");
		}
		
		/// <summary>
		/// Maps 0-9, A-Z, a-z to 0..61, adds the table byte modulo 62 and maps back; e.g. 'B' (11)
		/// with key 3 gives 14, which is 'E'. Any other character counts as 0.
		/// </summary>
		private byte m_de_byte (byte encrypted, byte key) {
			int ret = 0;
			int chr = encrypted;
			if (chr >= 48 && chr <= 57) {
				chr -= 48;
			}
			else if (chr >= 65 && chr <= 90) {
				chr = chr - 65 + 10;
			}
			else if (chr >= 97 && chr <= 122) {
				chr = chr - 97 + 10 + 26;
			}
			else {
				chr = 0;
			}
			
			chr = (chr + key) % 62;
	
			if (chr >= 0 && chr <= 9) {
				ret = chr + 48;
			}
			else if (chr >= 10 && chr <= 35) {
				ret = chr + 'A' - 10;
			}
			else if (chr >= 36 && chr <= 61) {
				ret = chr + 'a' - 36;
			}

			return (byte)ret;
		}
		
		/// <summary>
		/// Reads len ASCII digits from start as a decimal number, so "2031" gives 2031; only
		/// lengths 4 and 2 are handled, and any other length gives 0.
		/// </summary>
		private Int16 m_array_to_short (byte[] arr, Int16 start, Int16 len) {
			int ret = 0;
			
			if (len == 4) {
				ret += (arr[start] - 48) * 1000;
				ret += (arr[start + 1] - 48) * 100;
				ret += (arr[start + 2] - 48) * 10;
				ret += (arr[start + 3] - 48);
			}
			
			if (len == 2) {
				ret += (arr[start] - 48) * 10;
				ret += (arr[start + 1] - 48);
			}

			return (Int16)ret;
		}
	}
}
