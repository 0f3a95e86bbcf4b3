using Windows.Storage;

namespace MIRIVO.Cross.CommonLib.AppData
{
	public enum NetworkBoosterMode { Off, Auto, Balance, Custom }

	/// <summary>
	/// The booster's local settings, shared with the desktop app; a value not yet stored reads as
	/// "" or false.
	/// </summary>
	public static class NetworkBoosterStorageDataHelper
	{
		public static string NetworkBoosterMode => Read(nameof(NetworkBoosterMode), string.Empty);

		public static bool MultiForceWasOn => Read(nameof(MultiForceWasOn), false);

		public static bool DontShowToastAgain => Read(nameof(DontShowToastAgain), false);

		public static bool AdminUser
		{
			get => Read(nameof(AdminUser), false);
			set => ApplicationData.Current.LocalSettings.Values[nameof(AdminUser)] = value;
		}

		public static string DriverVer => Read(nameof(DriverVer), string.Empty);

		internal static T Read<T>(string key, T notStored) =>
			ApplicationData.Current.LocalSettings.Values.TryGetValue(key, out var value) && value is T stored ? stored : notStored;
	}
}

namespace MIRIVO.Cross.CommonLib.AppData.HighlightRecord
{
	public enum FeatureName { NetworkBooster }

	public static class HighlightRecordHelper
	{
		/// <summary>True until the desktop app records HighlightRecord.&lt;feature&gt; as used or dismissed.</summary>
		public static bool ShouldTheFeatureBePromoted(FeatureName feature) =>
			!NetworkBoosterStorageDataHelper.Read("HighlightRecord." + feature, false);
	}
}
