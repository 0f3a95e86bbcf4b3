// Stand-in for the Windows Runtime's resource loading (Windows.ApplicationModel.Resources and
// its Core): the strings are read from the .resw files beside the program.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Windows.ApplicationModel.Resources
{
	public sealed class ResourceLoader
	{
		/// <summary>ms-appx:///A/B/C is key C of A/B.resw.</summary>
		public string GetStringForUri(Uri uri)
		{
			var path = uri.AbsolutePath.Trim('/');
			var split = path.LastIndexOf('/');
			return Core.ResourceMap.Read(path.Substring(0, split), path.Substring(split + 1));
		}
	}
}

namespace Windows.ApplicationModel.Resources.Core
{
	public sealed class ResourceContext
	{
	}

	public sealed class ResourceManager
	{
		public static ResourceManager Current { get; } = new ResourceManager();

		public ResourceMap MainResourceMap { get; } = new ResourceMap(string.Empty);
	}

	public sealed class ResourceCandidate
	{
		public string ValueAsString { get; internal set; }
	}

	public sealed class ResourceMap
	{
		private readonly string _path;

		internal ResourceMap(string path)
		{
			_path = path;
		}

		/// <summary>Subtree A\B is A/B.resw.</summary>
		public ResourceMap GetSubtree(string reference) => new ResourceMap(Path.Combine(_path, reference.Replace('\\', '/')));

		public ResourceCandidate GetValue(string resource, ResourceContext context) => new ResourceCandidate { ValueAsString = Read(_path, resource) };

		/// <summary>Throws when the file or the key is missing.</summary>
		internal static string Read(string file, string key) =>
			XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file + ".resw")).Root
				.Elements("data").Single(data => (string)data.Attribute("name") == key).Element("value").Value;
	}
}
