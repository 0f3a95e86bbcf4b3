/*
 * Holds two process-wide helpers. The observer keeps one multicast delegate per event and calls it
 * on Publish. The RSA helpers carry a command and value pair as a single encrypted ValueSet entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Windows.Foundation.Collections;

namespace MIRIVO.Cross.CommonLib
{
	/// <summary>
	/// Events that one module of the process publishes to the others.
	/// </summary>
	public class CrossModulesObserver
	{
		private static readonly CrossModulesObserver _instance = new CrossModulesObserver();
		private readonly Dictionary<CrossModulesObserverEvent, Action> _handlers = new Dictionary<CrossModulesObserverEvent, Action>();

		public enum CrossModulesObserverEvent { BindedSocketFailedButNetworkBoosterDriverWasInstalled }

		public static CrossModulesObserver GetInstance() => _instance;

		public void Subscribe(CrossModulesObserverEvent eventName, Action handler)
		{
			lock (_handlers)
			{
				_handlers.TryGetValue(eventName, out var handlers);
				// On the first subscription handlers is null, and null + handler is just handler;
				// subscribing the same handler twice makes it run twice.
				_handlers[eventName] = handlers + handler;
			}
		}

		public void Publish(CrossModulesObserverEvent eventName)
		{
			Action handlers;
			lock (_handlers)
			{
				// Only the delegate is read under the lock and handlers run outside it; delegates
				// are immutable, so a subscription made during the call takes effect from the next
				// Publish.
				_handlers.TryGetValue(eventName, out handlers);
			}

			handlers?.Invoke();
		}
	}

	/// <summary>
	/// A message is one entry: the command as key and its value, each RSA-encrypted (OAEP) and
	/// Base64-encoded; keys are XML key strings.
	/// </summary>
	public static class CryptographyHelper
	{
		public static ValueSet EncryptCommand(string command, string value, string publicKey)
		{
			using (var rsa = new RSACryptoServiceProvider())
			{
				rsa.FromXmlString(publicKey);
				string Encrypt(string text) => Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(text), true));
				return new ValueSet { { Encrypt(command), Encrypt(value) } };
			}
		}

		public static KeyValuePair<string, string> DecryptCommand(ValueSet message, string privateKey)
		{
			using (var rsa = new RSACryptoServiceProvider())
			{
				rsa.FromXmlString(privateKey);
				string Decrypt(object text) => Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String((string)text), true));
				// Single throws unless the message has exactly one entry, which is what
				// EncryptCommand produces.
				var entry = message.Single();
				return new KeyValuePair<string, string>(Decrypt(entry.Key), Decrypt(entry.Value));
			}
		}
	}
}
