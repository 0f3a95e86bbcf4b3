/*
 * Reads commands from standard input, one per line, until end of input or the line quit. The first
 * word picks the action: request words go to host.Send with a fixed request name, and event words
 * call a lifecycle hook on the Entry made by the last load. The other words write settings or
 * feature bytes, or act on the host. Any exception prints its message, and the loop goes on.
 */
using MIRIVO.Cross.CommonLib;
using System;
using System.Collections.Generic;
using Win32;
using Windows.Storage;

namespace MIRIVO.Bg.NetworkBooster.Example
{
	/// <summary>
	/// The start: plays the background process that loads Entry, the desktop app on the other end
	/// and the device, one command a line from standard input.
	/// </summary>
	public static class Program
	{
		private const string _usage = "commands: set NAME VALUE | feature TEXT | load | front PID | mode VALUE | handover VALUE | authority | icon PATH | logon | logout | lock | unlock | suspend | resume | network | close | stop | quit";

		private static readonly Dictionary<string, string> _requests = new Dictionary<string, string>
		{
			["mode"] = "NetworkBooster.SetModeRequest",
			["handover"] = "NetworkBooster.HandoverToBackground",
			["authority"] = "NetworkBooster.UserAuthority",
			["icon"] = "NetworkBooster.GetIconRequest",
		};

		private static readonly Dictionary<string, Action<Entry>> _events = new Dictionary<string, Action<Entry>>
		{
			["logon"] = entry => entry.UserLogon(),
			["logout"] = entry => entry.UserLogout(),
			["lock"] = entry => entry.UserLock(),
			["unlock"] = entry => entry.UserUnlock(),
			["suspend"] = entry => entry.PowerSuspend(),
			["resume"] = entry => entry.PowerResume(),
			["network"] = entry => entry.NetworkChanged(),
		};

		public static void Main()
		{
			var host = new Host();
			CrossModulesObserver.GetInstance().Subscribe(
				CrossModulesObserver.CrossModulesObserverEvent.BindedSocketFailedButNetworkBoosterDriverWasInstalled,
				() => Console.WriteLine("[observer] BindedSocketFailedButNetworkBoosterDriverWasInstalled"));
			Console.WriteLine(_usage);
			Entry entry = null;
			string line;
			while ((line = Console.ReadLine()) != null && line != "quit")
			{
				// Splits at the first space only, so "set AdminUser true" gives "set" and
				// "AdminUser true"; a bare word gets an empty argument.
				var words = line.Split(new[] { ' ' }, 2);
				var argument = words.Length > 1 ? words[1] : string.Empty;
				try
				{
					if (_requests.TryGetValue(words[0], out var request))
					{
						Console.WriteLine($"reply: {host.Send(request, argument)?.ToString() ?? "none"}");
					}
					else if (_events.TryGetValue(words[0], out var handler))
					{
						// Before any load, entry is null and the hook throws
						// NullReferenceException, which the catch below prints.
						handler(entry);
					}
					else if (words[0] == "set")
					{
						var setting = argument.Split(new[] { ' ' }, 2);
						// A value that parses as a bool is stored as a bool, so "set AdminUser
						// true" reads back as true through NetworkBoosterStorageDataHelper, whose
						// Read gives its default unless the stored value has the asked type; "set
						// NAME" with no value throws on setting[1].
						ApplicationData.Current.LocalSettings.Values[setting[0]] = bool.TryParse(setting[1], out var flag) ? (object)flag : setting[1];
					}
					else if (words[0] == "feature")
					{
						Host.SetFeatureByte(argument);
					}
					else if (words[0] == "load")
					{
						entry = new Entry(host.Helper);
					}
					else if (words[0] == "front")
					{
						User32.SetForegroundWindow((IntPtr)int.Parse(argument));
					}
					else if (words[0] == "close")
					{
						host.DesktopEnd.Dispose();
					}
					else if (words[0] == "stop")
					{
						host.Stop();
					}
					else
					{
						Console.WriteLine(_usage);
					}
				}
				catch (Exception e)
				{
					Console.WriteLine(e.Message);
				}
			}

			entry?.Terminated();
		}
	}
}
