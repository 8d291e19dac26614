/*
 * Compresses and decompresses byte arrays in memory using SharpZipLib's deflate streams.
 */
using System;
using System.Linq;
using System.IO;

using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace ZLib
{
	public class Zlib
	{
		// compress
		public static byte[] Compress(byte[] data)
		{
			MemoryStream ms = new MemoryStream();

			Stream stream = new DeflaterOutputStream(ms);

			stream.Write(data, 0, data.Length);

			// Closing the deflater flushes the final compressed block into ms, so this must come
			// before ToArray.
			stream.Close();

			return ms.ToArray();
		}
		
		// decompress
		public static byte[] Decompress(byte[] data, bool large)
		{
			Stream stream = new InflaterInputStream(new MemoryStream(data));

			byte[] final = new byte[large ? 409600 : 8196];

			// A single Read fills at most 409600 or 8196 bytes, and the result is trimmed to r
			// bytes.
			int r = stream.Read(final, 0, final.Length);
			
			byte[] output = new byte[r];

			Array.Copy(final,0,output,0,output.Length);

			return output;
		}
	}
}
