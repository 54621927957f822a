/*
 * A single shared string table, loaded by the static initializer from the embedded JSON resource
 * "Resources/TextResources.json". The indexer returns null for an unknown key, and Lang is fixed
 * to "en". App merges localized updates into Resources.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Silverlight_renroto.Core.Resources
{
	public class TextResources
	{
		private TextResources()
		{
			// When the resource stream is missing, Resources is left null, and the indexer and
			// App's merge handler then throw NullReferenceException.
			Resources = LoadInitialLocalizedResourcesFromStreamAsync(typeof(TextResources).Assembly.GetManifestResourceStream("Resources/TextResources.json"));
		}

		public static TextResources Instance { get; } = new TextResources();

		public static string Lang
		{
			get { return "en"; }
		}

		public Dictionary<string, string> Resources { get; private set; }

		public string this[string key]
		{
			get
			{
				string text;
				Resources.TryGetValue(key, out text);
				return text;
			}
		}

		/// <summary>
		/// Runs synchronously; a null stream gives null rather than an empty table.
		/// </summary>
		public static Dictionary<string, string> LoadInitialLocalizedResourcesFromStreamAsync(Stream stream)
		{
			if (stream == null)
				return null;
			using (var reader = new JsonTextReader(new StreamReader(stream)))
				return new JsonSerializer().Deserialize<Dictionary<string, string>>(reader);
		}
	}
}
