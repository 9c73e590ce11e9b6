/*
 * Decodes a base-64 string into an X509 certificate, returning null and logging a warning when
 * decoding or parsing fails.
 */
using NLog;
using System;
using System.Security.Cryptography.X509Certificates;

namespace CloudSignerNg.Util
{
	internal class CertificateUtil
	{
		// Private static data
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		public static X509Certificate2? CertFromString(string str)
		{
			try
			{
				return X509CertificateLoader.LoadCertificate(Convert.FromBase64String(str));
			}
			catch (Exception ex)
			{
				Logger.Warn(ex, "Unable to decode X509 certificate from base-64 string!");
				return null;
			}
		}
	}
}
