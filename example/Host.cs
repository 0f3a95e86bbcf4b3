using MIRIVO.Bg.BackgroundBasic;
using MIRIVO.Cross.CommonLib;
using MIRIVO.Cross.CommonLib.AppData;
using Microsoft.Win32;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using Windows.ApplicationModel.AppService;

namespace MIRIVO.Bg.NetworkBooster.Example
{
	/// <summary>
	/// The host's part: the key pairs, the desktop app's end of the app service, and the
	/// background's shared connection to it, which Entry is created with.
	/// </summary>
	public class Host
	{
		public const string AppServiceName = "MIRIVO.NetworkBoosterService";
		private static readonly RSACryptoServiceProvider _desktopKeys = new RSACryptoServiceProvider(2048);
		private static readonly RSACryptoServiceProvider _backgroundKeys = new RSACryptoServiceProvider(2048);

		public Host()
		{
			AppServiceConnection.Providers[AppServiceName] = end =>
			{
				DesktopEnd = end;
				end.RequestReceived += DesktopAppReceived;
			};
			Helper = new AppServiceConnectionHelper(AppServiceName, "MIRIVO.Desktop_example", _desktopKeys.ToXmlString(false), _backgroundKeys.ToXmlString(true));
			Helper.OpenAsync().Wait();
		}

		public AppServiceConnectionHelper Helper { get; }

		public AppServiceConnection DesktopEnd { get; private set; }

		/// <summary>What the desktop app's end has received, decrypted.</summary>
		public ConcurrentQueue<KeyValuePair<string, string>> Received { get; } = new ConcurrentQueue<KeyValuePair<string, string>>();

		/// <summary>Sends a request as the desktop app; returns the answer decrypted, null for none.</summary>
		public KeyValuePair<string, string>? Send(string command, string value)
		{
			var response = DesktopEnd.SendMessageAsync(CryptographyHelper.EncryptCommand(command, value, _backgroundKeys.ToXmlString(false))).AsTask().Result;
			return response.Message?.Count > 0 ? CryptographyHelper.DecryptCommand(response.Message, _desktopKeys.ToXmlString(true)) : (KeyValuePair<string, string>?)null;
		}

		/// <summary>Writes the device's feature-byte string, where the firmware leaves it.</summary>
		public static void SetFeatureByte(string text) =>
			Registry.SetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "FeatureByte", text);

		/// <summary>The desktop app goes away: it provides the app service no more, and its end closes.</summary>
		public void Stop()
		{
			AppServiceConnection.Providers.TryRemove(AppServiceName, out _);
			DesktopEnd.Dispose();
		}

		private void DesktopAppReceived(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
		{
			var message = CryptographyHelper.DecryptCommand(args.Request.Message, _desktopKeys.ToXmlString(true));
			Console.WriteLine($"[desktop app] {message.Key} {message.Value}");
			Received.Enqueue(message);
			if (message.Key == "NetworkBooster.GetModeRequest")
			{
				_ = args.Request.SendResponseAsync(CryptographyHelper.EncryptCommand("NetworkBooster.GetModeResult", NetworkBoosterStorageDataHelper.NetworkBoosterMode, _backgroundKeys.ToXmlString(false)));
			}
		}
	}
}
