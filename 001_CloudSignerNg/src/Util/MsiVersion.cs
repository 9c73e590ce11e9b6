/*
 * Lists installed Windows Installer products related to an upgrade code, with their product name
 * and version string, read through msi.dll. On other systems it returns an empty array without
 * calling msi.dll.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace CloudSignerNg.Util;

internal class MsiVersion
{
	[DllImport("msi.dll", CharSet = CharSet.Unicode)]
	private static extern uint MsiEnumRelatedProducts(string lpUpgradeCode, uint dwReserved, uint iIndex, StringBuilder lpProductCode);

	[DllImport("msi.dll", CharSet = CharSet.Unicode)]
	private static extern uint MsiGetProductInfo(string szProduct, string szProperty, StringBuilder lpValueBuf, ref uint pcchValueBuf);

	public static Component[] GetComponentsByUpgradeCode(string upgradeCode)
	{
		if (!OperatingSystem.IsWindows())
			return [];

		// 39 characters fit a braced GUID product code plus its terminator.
		var productCode = new StringBuilder(39);
		var components = new System.Collections.Generic.List<Component>();

		// Walks related products by index until MsiEnumRelatedProducts returns a nonzero code,
		// which ends the list or reports an error. The same buffer is reused on every pass.
		for (uint i = 0; MsiEnumRelatedProducts(upgradeCode, 0, i, productCode) == 0; i++)
		{
			string guid = productCode.ToString();
			string displayName = GetProductProperty(guid, "ProductName");
			string displayVersion = GetProductProperty(guid, "VersionString");

			// Products that lack either property are skipped.
			if (!string.IsNullOrEmpty(displayName) && !string.IsNullOrEmpty(displayVersion))
				components.Add(new Component { Name = displayName, Version = displayVersion });
		}

		return [.. components];
	}

	private static string GetProductProperty(string productCode, string property)
	{
		uint bufSize = 512;
		var buffer = new StringBuilder((int)bufSize);
		// The return code is not checked; the caller filters out empty strings.
		MsiGetProductInfo(productCode, property, buffer, ref bufSize);
		return buffer.ToString();
	}
}
