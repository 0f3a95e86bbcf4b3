/*
 * Holds a one-shot timer that calls the given handler one minute after it is set, plus lookups for
 * each promotable feature's toast resource.
 */
using MIRIVO.Cross.CommonLib.AppData.HighlightRecord;
using System.Collections.Generic;
using System.Timers;

namespace MIRIVO.Bg.CommonHelper.HighlightByNotification
{
	/// <summary>
	/// Promotes a feature with a toast one minute after it is set.
	/// </summary>
	public class HighlightByNotificationHelper
	{
		private const string _resourcesUrl = "ms-appx:///MirivoBackgroundTask/Resources/";
		private static readonly Dictionary<FeatureName, string> _messageKeys = new Dictionary<FeatureName, string>
		{
			[FeatureName.NetworkBooster] = "NetworkBoosterPromotion",
		};

		private readonly Timer _timer = new Timer(60000) { AutoReset = false };

		public static bool AbleToPromoteByNotification(FeatureName feature) => _messageKeys.ContainsKey(feature);

		/// <summary>
		/// Throws KeyNotFoundException for a feature with no message key, so call
		/// AbleToPromoteByNotification first; NetworkBooster gives the resource prefix followed by
		/// NetworkBoosterPromotion.
		/// </summary>
		public static string GetNotificationContextUrl(FeatureName feature) => _resourcesUrl + _messageKeys[feature];

		public void SetToastNotificationTimer(ElapsedEventHandler handler)
		{
			_timer.Elapsed += handler;
			_timer.Start();
		}

		public void Cancel(ElapsedEventHandler handler)
		{
			_timer.Stop();
			_timer.Elapsed -= handler;
		}
	}
}
