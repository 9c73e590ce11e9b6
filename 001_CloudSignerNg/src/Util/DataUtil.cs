/*
 * String helpers for showing binary values: base-64 to lowercase hex, shortening with the middle
 * cut out, and grouping into space-separated chunks.
 */
using NLog;
using System;

namespace CloudSignerNg.Util
{
	public class DataUtil
	{
		// Private static data
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		public const int MAX_SUBLENGTH = 6;
		public const int MAX_CHUNK = 4;

		public static string Base64ToHex(string value)
		{
			try
			{
				var bytes = Convert.FromBase64String(value);
				// Bytes 0xAB 0x01 give "AB-01", which becomes "ab01".
				return BitConverter.ToString(bytes).Replace("-", "").ToLower();
			}
			catch (Exception ex)
			{
				Logger.Error("Unable to convert string from Base64 to HEX!", ex);
				// For input that is not valid base-64, the error is logged and the input is
				// returned unchanged.
				return value;
			}
		}
		public static string Shorten(string value, int subLen = MAX_SUBLENGTH)
		{
			if (string.IsNullOrEmpty(value)) return "";
			if (value.Length <= 2 * subLen) return value;
			// A 20-character value "abcdefghijklmnopqrst" with subLen 6 gives "abcdef...opqrst".
			// Values of up to 12 characters are returned whole.
			return value[..subLen] + "..." + value[^subLen..];
		}

		public static string ChunkSplitter(string value, int maxChunk = MAX_CHUNK)
		{
			if (string.IsNullOrEmpty(value)) return "";

			string result = "";
			while (value.Length > 0)
			{
				// "abcdefghij" with a chunk size of 4 gives "abcd efgh ij"; only the last chunk
				// can be shorter.
				string chunk = value[..Math.Min(maxChunk, value.Length)];
				result += (result.Length == 0 ? "" : " ") + chunk;
				value = value[(chunk.Length)..];
			}

			return result;
		}
	}
}
