/*
 * Extension helpers for byte arrays: hex text with a chosen separator, and a copy of the half-open
 * index range from start up to but not including stop.
 */
using System;

namespace Com.DalneTor.Extension
{
	public static class ByteArrayExtension
	{
		public static string ConvertToHexString(this byte[] data, string separator)
		{
			return string.Join(separator, Array.ConvertAll(data, b => b.ToString("X2")));
		}

		public static byte[] Slice(this byte[] data, int start, int stop)
		{
			return data[start..stop];
		}
	}
}
