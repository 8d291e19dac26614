/*
 * Each byte is XORed with the high byte of a 16-bit key, and the key then advances by (key +
 * encrypted byte) * 23219 + 36126 mod 65536. Given the same starting key, d67 undoes e67.
 */
using System;

namespace Ares.Crypt {
	class AresCrypt {
		public static byte[] d67(byte[] data, int b) {
			byte[] tmp = new byte[data.Length];
			Array.Copy(data, tmp, data.Length);

			for (int i = 0; i < data.Length; i++) {
				tmp[i] = (byte)(data[i] ^ ((b >> 8) & 0xFF));
				b = ((b + data[i]) * 23219 + 36126) & 0xFFFF;
			}

			return tmp;
		}

		public static byte[] e67(byte[] data, int b) {
			byte[] tmp = new byte[data.Length];

			for (int i = 0; i < data.Length; i++) {
				tmp[i] = (byte)((data[i] ^ ((b >> 8) & 0xFF)) & 0xFF);
				b = ((tmp[i] + b) * 23219 + 36126) & 0xFFFF;
			}

			return tmp;
		}
	}
}
