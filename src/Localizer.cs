/*
 * Loads UI strings for one language from JSON files in the locales folder beside the executable.
 * The static language list decides which codes are accepted. Load takes the listed code or falls
 * back to en, reads that language's table, then fills any missing keys from en.json. The indexer
 * serves lookups from the merged table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
namespace TekkenTagNativeRecomp.Launcher
{
	[DataContract] public class LanguageInfo
	{
		[DataMember] public string Code;
		[DataMember] public string Name;
	}
	public sealed class Localizer
	{
		public static bool Available(string code)
		{
			return Languages.Any(x => string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase));
		}
		public static LanguageInfo[] Languages = Json.Read<LanguageInfo[]>(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "locales", "languages.json"));
		public string Language;
		public Dictionary<string, string> Words;
		public Localizer(string lang)
		{
			Load(lang);
		}
		public void Load(string lang)
		{
			// The code is taken from the list entry, so a differently cased request gets the
			// list's spelling; an unlisted code yields "en".
			Language = Available(lang) ? Languages.First(x => string.Equals(x.Code, lang, StringComparison.OrdinalIgnoreCase)).Code : "en";
			// Only codes shaped like "es" or "pt-BR" pass, so the value can carry no path
			// characters into the file name built next.
			if(!Regex.IsMatch(Language, "^[a-z]{2}(?:-[A-Z]{2})?$"))
				throw new InvalidDataException("Invalid language code");
			Words = Json.Read<Dictionary<string, string>>(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "locales", Language + ".json"));
			var en = Json.Read<Dictionary<string,string>>(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "locales", "en.json"));
			foreach(var p in en) if(!Words.ContainsKey(p.Key)) Words[p.Key] = p.Value;
		}
		public string this[string key]
		{
			get
			{
				string v;
				// A key absent from both tables throws rather than showing the raw key.
				if(!Words.TryGetValue(key, out v))throw new InvalidDataException("Missing translation: "+key);
				return v;
			}
		}
	}
}
