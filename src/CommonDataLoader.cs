using Newtonsoft.Json;
using System.IO;

namespace MIRIVO.Cross.CommonDataLoader
{
	public static class JsonHelper
	{
		/// <summary>Deserializes the manifest resource of that name in this assembly.</summary>
		public static T JsonLoader<T>(string name)
		{
			using (var reader = new StreamReader(typeof(JsonHelper).Assembly.GetManifestResourceStream(name)))
			{
				return JsonConvert.DeserializeObject<T>(reader.ReadToEnd());
			}
		}
	}
}
