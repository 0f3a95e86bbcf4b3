/*
 * Tests for a device feature by substring in the BIOS FeatureByte registry value; a missing or
 * non-string value is searched as an empty string.
 */
using Microsoft.Win32;

namespace MIRIVO.Cross.CommonLib.Device
{
	public enum Platform { Pheonix, HP, IT5A, WS1A }

	public static class GetDeviceFeatureHelper
	{
		private const string _biosKey = @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS";

		/// <summary>Whether the device's feature-byte string holds the code.</summary>
		public static bool FeatureByteExist(string code) =>
			(Registry.GetValue(_biosKey, "FeatureByte", null) as string ?? string.Empty).Contains(code);
	}
}
