// Stand-in for Ixvevo's network driver SDK and the driver behind it, which no registry serves:
// the driver's state lives in this process, and each call it serves prints one line, the
// console being its screen here.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ixvevo.Bridge.Client.Exceptions;
using Ixvevo.Bridge.Client.SDKs.NetworkBoosterSDK.JsonObjects;

namespace Ixvevo.Bridge.Client.Exceptions
{
	public class HsaClientException : Exception
	{
		public HsaClientException(string message)
			: base(message)
		{
		}
	}
}

namespace Ixvevo.Bridge.Client.SDKs.NetworkBoosterSDK.JsonObjects
{
	public class AppPriority
	{
		public string Name { get; set; }

		/// <summary>0 is the top priority.</summary>
		public int Priority { get; set; }
	}
}

namespace Ixvevo.Bridge.Client.SDKs.NetworkBoosterSDK
{
	public static class NetworkBoosterHelper
	{
		private const int _modeCount = 4;
		private static readonly object _lock = new object();
		private static List<string> _autoHighPriorityProcesses = new List<string>();
		private static string _topProcess;
		private static bool _connected;

		public static void SetAutoHighPriorityProcesses(List<string> names)
		{
			lock (_lock)
			{
				_autoHighPriorityProcesses = names.ToList();
				Print("auto high priority: " + string.Join(", ", names));
			}
		}

		public static Task<int> Initial()
		{
			lock (_lock)
			{
				_connected = true;
				Print("connected");
				return Task.FromResult(0);
			}
		}

		/// <summary>The top process first, then the auto-high-priority ones; none when Off (0).</summary>
		public static Task<List<AppPriority>> GetAppList(int mode)
		{
			lock (_lock)
			{
				Connected();
				if (mode < 0 || mode >= _modeCount)
				{
					throw new HsaClientException($"no mode {mode}");
				}

				var names = mode == 0 ? new List<string>() : new[] { _topProcess }.Where(name => name != null).Concat(_autoHighPriorityProcesses).ToList();
				Print($"app list of mode {mode}: " + string.Join(", ", names));
				return Task.FromResult(names.Select(name => new AppPriority { Name = name, Priority = name == _topProcess ? 0 : 1 }).ToList());
			}
		}

		public static Task SetTopProcess(string name)
		{
			lock (_lock)
			{
				Connected();
				_topProcess = name;
				Print($"top priority: {name}");
				return Task.CompletedTask;
			}
		}

		public static void CloseRPCConnection()
		{
			lock (_lock)
			{
				_connected = false;
				Print("connection closed");
			}
		}

		private static void Connected()
		{
			if (!_connected)
			{
				throw new HsaClientException("not connected to the driver");
			}
		}

		private static void Print(string line) => Console.WriteLine("[driver] " + line);
	}
}
