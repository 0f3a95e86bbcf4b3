/*
 * Drives Entry from the host's side: the constructor resets local settings, toast history, the
 * foreground window and the helper's connection, then builds a new Host, and each test creates
 * entries with Load and foreground processes with Front. Results are read by polling the driver's
 * app list through Until and Top, and from toast history and the messages Host received. Dispose
 * terminates every Entry and kills every process a test started, so running loops and child
 * processes don't carry into the next test.
 */
using Ixvevo.Bridge.Client.Exceptions;
using Ixvevo.Bridge.Client.SDKs.NetworkBoosterSDK;
using MIRIVO.Bg.NetworkBooster.Example;
using MIRIVO.Cross.CommonDataLoader;
using MIRIVO.Cross.CommonLib;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Win32;
using Windows.Storage;
using Windows.UI.Notifications;
using Xunit;

namespace MIRIVO.Bg.NetworkBooster.Tests
{
	/// <summary>
	/// Each test plays the host as example/ does: the desktop app's end, the keys, the shared
	/// connection, then new Entry(helper); the state they share is laid anew before each.
	/// </summary>
	public sealed class EntryTests : IDisposable
	{
		/// <summary>
		/// The driver version tests treat as matching; the first test swaps in a different one and
		/// expects no top process to be set.
		/// </summary>
		private const string _matchedDriver = "3.13.0727.2022";
		/// <summary>
		/// Entries and processes are recorded as they are made, so Dispose can end them even when
		/// an assertion fails partway through a test.
		/// </summary>
		private readonly List<Entry> _entries = new List<Entry>();
		private readonly List<Process> _processes = new List<Process>();
		private readonly Host _host;

		public EntryTests()
		{
			// Clearing first keeps flags set by one test, such as MultiForceWasOn or
			// DontShowToastAgain, out of the next; the Set calls after it lay the defaults,
			// including a recorded highlight that the promotion test turns off.
			ApplicationData.Current.LocalSettings.Values.Clear();
			Set("DriverVer", _matchedDriver);
			Set("NetworkBoosterMode", "Auto");
			Set("HighlightRecord.NetworkBooster", true);
			Host.SetFeatureByte("kF");
			ToastNotificationManager.History.RemoveGroup("Plugin");
			// A zero handle makes GetWindowThreadProcessId report process 0 and thread 0, so no
			// process is in front until a test calls Front.
			User32.SetForegroundWindow(IntPtr.Zero);
			// Wait blocks until initialisation ends, so clearing the top process and closing the
			// connection come after it and each test starts with neither.
			NetworkBoosterHelper.Initial().Wait();
			NetworkBoosterHelper.SetTopProcess(null);
			NetworkBoosterHelper.CloseRPCConnection();
			_host = new Host();
		}

		public void Dispose()
		{
			_entries.ForEach(entry => entry.Terminated());
			_processes.ForEach(process => process.Kill());
		}

		[Fact]
		public void LoadsOnlyWithTheMatchedDriverAndFeatureByte()
		{
			// Two Loads, one with another driver version and one with another feature byte; the
			// 4000 ms wait shows neither entry makes the process in front the top one.
			Set("DriverVer", "3.13.0727.2023");
			Load();
			Set("DriverVer", _matchedDriver);
			Host.SetFeatureByte("kE");
			Load();
			var name = Front("sleep", "60");
			Assert.False(Until(() => Top() == name, 4000));

			Host.SetFeatureByte("aBkFcD");
			Load();
			// Assert.Equal compares the names with priority above zero to the embedded JSON list
			// element by element, so order counts too.
			var autoHighPriority = NetworkBoosterHelper.GetAppList(1).Result.Where(app => app.Priority > 0).Select(app => app.Name);
			Assert.Equal(JsonHelper.JsonLoader<List<string>>("MIRIVO.Cross.CommonDataLoader.NetworkBooster.AutoHighPriorityProcessName.json"), autoHighPriority);
		}

		[Fact]
		public void AutoModeMakesTheProcessInFrontTheTopProcess()
		{
			Load();
			var first = Front("sleep", "60");
			Assert.True(Until(() => Top() == first));
			var second = Front("tail", "-f /dev/null");
			Assert.True(Until(() => Top() == second));
			// Front returns the program name, so the next sleep process matches first; passing
			// shows the entry reopened the connection closed here.
			NetworkBoosterHelper.CloseRPCConnection();
			Front("sleep", "60");
			Assert.True(Until(() => Top() == first));
		}

		[Fact]
		public void HandoverSendsTheProcessInFrontToTheDesktopAppUntilHandedBack()
		{
			Load();
			// With "False", the entry must send the front process name to the host instead of
			// setting it as top; "True" must then make it top.
			_host.Send("NetworkBooster.HandoverToBackground", "False");
			var name = Front("sleep", "60");
			Assert.True(Until(() => _host.Received.Contains(new KeyValuePair<string, string>("NetworkBooster.SendForegroundRoutine", name))));
			Assert.NotEqual(name, Top());
			_host.Send("NetworkBooster.HandoverToBackground", "True");
			Assert.True(Until(() => Top() == name));
		}

		[Fact]
		public void SetModeRequestOfAutoConnectsTheDriverAndStartsTheLoop()
		{
			Set("NetworkBoosterMode", "Off");
			Load();
			var name = Front("sleep", "60");
			// In Off mode the driver is unconnected; GetAppList succeeding right after Send, with
			// no polling, shows the Auto request connects it before Send returns.
			Assert.Throws<HsaClientException>(() => NetworkBoosterHelper.GetAppList(1).Result);
			_host.Send("NetworkBooster.SetModeRequest", "Auto");
			Assert.NotEmpty(NetworkBoosterHelper.GetAppList(1).Result);
			Assert.True(Until(() => Top() == name));
		}

		[Fact]
		public void LockPausesTheLoopAndUnlockResumesIt()
		{
			var entry = Load();
			var first = Front("sleep", "60");
			Assert.True(Until(() => Top() == first));
			entry.UserLock();
			// The 4000 ms wait shows the locked entry leaves the second process alone; after
			// UserUnlock it must become top within the default 8000 ms.
			Thread.Sleep(200);
			var second = Front("tail", "-f /dev/null");
			Assert.False(Until(() => Top() == second, 4000));
			entry.UserUnlock();
			Assert.True(Until(() => Top() == second));
		}

		[Fact]
		public void NetworkChangeInCustomModeWithMultiForceShowsOneToastAndTellsTheDesktopApp()
		{
			Set("MultiForceWasOn", true);
			var entry = Load();
			// In Auto mode no NetworkStatusChanged is sent; in Custom mode each call sends one,
			// yet the Plugin group holds a single toast.
			entry.NetworkChanged();
			Assert.DoesNotContain(_host.Received, message => message.Key == "NetworkBooster.NetworkStatusChanged");

			Set("NetworkBoosterMode", "Custom");
			entry.NetworkChanged();
			entry.NetworkChanged();
			Assert.Equal(2, _host.Received.Count(message => message.Key == "NetworkBooster.NetworkStatusChanged"));
			var toast = Assert.Single(Toasts("Plugin")).Content.GetXml();
			foreach (var text in new[] { "Your network changed", "Not interested", "Remind me later", "Apply", "id=\"Custom\"" })
			{
				Assert.Contains(text, toast);
			}

			// Clearing the history first means an empty group proves DontShowToastAgain stopped a
			// new toast.
			Set("DontShowToastAgain", true);
			ToastNotificationManager.History.RemoveGroup("Plugin");
			entry.NetworkChanged();
			Assert.Empty(Toasts("Plugin"));
		}

		[Fact]
		public void LoopGoesOnWhenTheDesktopAppReconnectsAndStopsWhenItIsGone()
		{
			Load();
			// Losing the desktop end must not stop the loop; stopping the host must.
			_host.DesktopEnd.Dispose();
			var first = Front("sleep", "60");
			Assert.True(Until(() => Top() == first));
			_host.Stop();
			var second = Front("tail", "-f /dev/null");
			Assert.False(Until(() => Top() == second, 4000));
		}

		[Fact]
		public void PromotionToastComesAfterAMinuteUnlessTheFeatureWasUsed()
		{
			ToastNotificationManager.History.RemoveGroup("HighlightByNotification");
			Load();
			Set("HighlightRecord.NetworkBooster", false);
			Load();
			// Timed from the second Load, the toast must come between 55 and 70 seconds; the 2 s
			// pause then lets Assert.Single catch a second one.
			var watch = Stopwatch.StartNew();
			Assert.True(Until(() => Toasts("HighlightByNotification").Any(), 70000));
			Assert.InRange(watch.ElapsedMilliseconds, 55000, 70000);
			Thread.Sleep(2000);
			var toast = Assert.Single(Toasts("HighlightByNotification")).Content.GetXml();
			Assert.Contains("Try it!", toast);
			Assert.Contains("content=\"Open the app\" arguments=\"Btn1Clicked\" activationType=\"foreground\"", toast);
			Assert.Contains("content=\"Don't show again\" arguments=\"DontShowAgain\" activationType=\"background\"", toast);
		}

		[Fact]
		public void ModeTheDriverLacksClosesTheDriverConnectionAndTellsTheOtherModules()
		{
			var published = false;
			CrossModulesObserver.GetInstance().Subscribe(
				CrossModulesObserver.CrossModulesObserverEvent.BindedSocketFailedButNetworkBoosterDriverWasInstalled,
				() => published = true);
			Set("NetworkBoosterMode", "Off");
			Load();
			// The entry must publish the event before Send returns, since published is checked
			// with no wait.
			_host.Send("NetworkBooster.SetModeRequest", "7");
			Assert.True(published);
			Assert.Throws<HsaClientException>(() => NetworkBoosterHelper.GetAppList(0).Result);
		}

		[Fact]
		public void TerminatedRemovesTheHandlersAndStopsTheLoop()
		{
			Set("NetworkBoosterMode", "Off");
			// Terminated straight after Load: neither a later mode request nor Auto mode may
			// connect the driver or set a top process.
			Load().Terminated();
			_host.Send("NetworkBooster.SetModeRequest", "Auto");
			Assert.Throws<HsaClientException>(() => NetworkBoosterHelper.GetAppList(1).Result);

			Set("NetworkBoosterMode", "Auto");
			Load().Terminated();
			var name = Front("sleep", "60");
			Assert.False(Until(() => Top() == name, 4000));
		}

		[Fact]
		public void MessageIsReadBackOnlyWithThePrivateKeyOfItsPublicKey()
		{
			using (var keys = new RSACryptoServiceProvider(1024))
			using (var otherKeys = new RSACryptoServiceProvider(1024))
			{
				// The public-key XML encrypts; the matching private key must give back the same
				// key and value, while another pair's private key throws CryptographicException.
				var message = CryptographyHelper.EncryptCommand("NetworkBooster.SetModeRequest", "Auto", keys.ToXmlString(false));
				Assert.Equal(new KeyValuePair<string, string>("NetworkBooster.SetModeRequest", "Auto"), CryptographyHelper.DecryptCommand(message, keys.ToXmlString(true)));
				Assert.Throws<CryptographicException>(() => CryptographyHelper.DecryptCommand(message, otherKeys.ToXmlString(true)));
			}
		}

		private static void Set(string name, object value) => ApplicationData.Current.LocalSettings.Values[name] = value;

		private static IEnumerable<ToastNotification> Toasts(string group) => ToastNotificationManager.History.GetHistory().Where(toast => toast.Group == group);

		/// <summary>The driver's top process in Auto mode; null when it has none or is not connected.</summary>
		private static string Top()
		{
			try
			{
				// The app with priority zero is taken as top; an HsaClientException, meaning no
				// connection, becomes null.
				return NetworkBoosterHelper.GetAppList(1).Result.FirstOrDefault(app => app.Priority == 0)?.Name;
			}
			catch (HsaClientException)
			{
				return null;
			}
		}

		private static bool Until(Func<bool> condition, int milliseconds = 8000)
		{
			var watch = Stopwatch.StartNew();
			// Polls every 250 ms until the condition holds or the time runs out, then checks once
			// more so a change right at the deadline still counts; 4000 ms gives about 16 polls.
			while (!condition() && watch.ElapsedMilliseconds < milliseconds)
			{
				Thread.Sleep(250);
			}

			return condition();
		}

		private Entry Load()
		{
			var entry = new Entry(_host.Helper);
			_entries.Add(entry);
			return entry;
		}

		/// <summary>Starts the program and puts its process in front; returns its name, the program's.</summary>
		private string Front(string program, string arguments)
		{
			// UseShellExecute false starts the program directly; its id, cast to a handle, becomes
			// the foreground window, which GetWindowThreadProcessId maps back to that same id.
			var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false });
			_processes.Add(process);
			User32.SetForegroundWindow((IntPtr)process.Id);
			return program;
		}
	}
}
