/*
 * Builds Windows toast XML with LINQ to XML and shows it. A text binding, an optional input and
 * the buttons go into one toast element. That element is serialized, loaded into an XmlDocument
 * and shown with a group and an expiration time. Each button's arguments attribute is a command
 * enum name and its activationType the lowercased activation name, so a button can send back, for
 * example, Btn1Clicked with activationType background.
 */
using MIRIVO.Cross.CommonLib.AppData;
using System;
using System.Linq;
using System.Xml.Linq;
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;

namespace MIRIVO.Cross.CommonLib.Notification
{
	/// <summary>
	/// Group names are the enum names, so RemoveToastNotificationHistory(Plugin) clears every toast
	/// shown with group Plugin.
	/// </summary>
	public enum ToastNotificationGroupName { Plugin, HighlightByNotification }

	public enum ToastNotificationLaunchId { PowerOptimization, NetworkBooster }

	public enum ToastNotificationSelectionBox { NetworkBooster }

	public enum ToastNotificationCommands { Btn1Clicked, Btn2Clicked, Btn3Clicked, NotInterested, DontShowAgain }

	public enum ToastActivationType { Foreground, Background }

	public static class ToastNotificationHelper
	{
		public static void RemoveToastNotificationHistory(ToastNotificationGroupName group) =>
			ToastNotificationManager.History.RemoveGroup(group.ToString());

		public static void Create2ButtonToastNotification(ToastNotificationLaunchId autoLaunchId, string titleText, string button1Text, string button2Text, ToastNotificationCommands btn1Argument, ToastNotificationCommands btn2Argument, ToastActivationType btn1ActType, ToastActivationType btn2ActType, DateTime remindMeLater, ToastNotificationGroupName group) =>
			Show(autoLaunchId, titleText, null, remindMeLater, group, Action(button1Text, btn1Argument, btn1ActType), Action(button2Text, btn2Argument, btn2ActType));

		/// <summary>A toast with a drop-down list of the booster modes, two buttons and a not-interested button, each handled in the background.</summary>
		public static void CreateAndShowDropDownListAnd1BtnToastNotificationPlus(ToastNotificationLaunchId launchId, string message, ToastNotificationSelectionBox selectionBox, string button1Text, string button2Text, ToastNotificationCommands button1Command, ToastNotificationCommands button2Command, string notInterestedText, ToastNotificationCommands notInterestedCommand, DateTime remindTime, ToastNotificationGroupName group)
		{
			// The selectionBox value only names the input; the choices are always the
			// NetworkBoosterMode names, each used as both id and shown text, such as Auto.
			var input = new XElement("input", new XAttribute("id", selectionBox), new XAttribute("type", "selection"),
				Enum.GetNames(typeof(NetworkBoosterMode)).Select(mode => new XElement("selection", new XAttribute("id", mode), new XAttribute("content", mode))));
			Show(launchId, message, input, remindTime, group,
				Action(button1Text, button1Command, ToastActivationType.Background),
				Action(button2Text, button2Command, ToastActivationType.Background),
				Action(notInterestedText, notInterestedCommand, ToastActivationType.Background));
		}

		private static XElement Action(string content, ToastNotificationCommands command, ToastActivationType activationType) =>
			new XElement("action", new XAttribute("content", content), new XAttribute("arguments", command), new XAttribute("activationType", activationType.ToString().ToLowerInvariant()));

		private static void Show(ToastNotificationLaunchId launchId, string text, XElement input, DateTime expirationTime, ToastNotificationGroupName group, params XElement[] actions)
		{
			var toast = new XElement("toast", new XAttribute("launch", launchId),
				new XElement("visual", new XElement("binding", new XAttribute("template", "ToastGeneric"), new XElement("text", text))),
				new XElement("actions", input, actions));
			var content = new XmlDocument();
			// DisableFormatting keeps the XML on one line with no added whitespace.
			content.LoadXml(toast.ToString(SaveOptions.DisableFormatting));
			// ExpirationTime takes the DateTime through its implicit conversion to DateTimeOffset,
			// so a time of unspecified kind is read as local.
			ToastNotificationManager.CreateToastNotifier().Show(new ToastNotification(content) { Group = group.ToString(), ExpirationTime = expirationTime });
		}
	}
}
