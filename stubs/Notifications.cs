// Stand-in for the Windows Runtime's toasts (Windows.UI.Notifications) and the XmlDocument they
// carry (Windows.Data.Xml.Dom): a toast that is shown is printed, the console being the screen
// here, and stays in the history until its group is removed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Windows.Data.Xml.Dom;

namespace Windows.Data.Xml.Dom
{
	public sealed class XmlDocument
	{
		private string _xml;

		public void LoadXml(string xml)
		{
			XDocument.Parse(xml);
			_xml = xml;
		}

		public string GetXml() => _xml;
	}
}

namespace Windows.UI.Notifications
{
	public sealed class ToastNotification
	{
		public ToastNotification(XmlDocument content)
		{
			Content = content;
		}

		public XmlDocument Content { get; }

		public string Group { get; set; }

		public DateTimeOffset? ExpirationTime { get; set; }
	}

	public static class ToastNotificationManager
	{
		public static ToastNotificationHistory History { get; } = new ToastNotificationHistory();

		public static ToastNotifier CreateToastNotifier() => new ToastNotifier();
	}

	public sealed class ToastNotifier
	{
		public void Show(ToastNotification notification)
		{
			Console.WriteLine($"[toast {notification.Group}] {notification.Content.GetXml()}");
			lock (ToastNotificationManager.History.Shown)
			{
				ToastNotificationManager.History.Shown.Add(notification);
			}
		}
	}

	public sealed class ToastNotificationHistory
	{
		internal readonly List<ToastNotification> Shown = new List<ToastNotification>();

		public void RemoveGroup(string group)
		{
			lock (Shown)
			{
				Shown.RemoveAll(toast => toast.Group == group);
			}
		}

		public IReadOnlyList<ToastNotification> GetHistory()
		{
			lock (Shown)
			{
				return Shown.ToList();
			}
		}
	}
}
