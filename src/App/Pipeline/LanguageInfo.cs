using System.Collections.Generic;
using System.Globalization;

namespace App.Pipeline
{
	// A language the program and its core can be set to.
	internal class LanguageInfo
	{
		// The languages by ID; ID 2 is the one used when none is stored.
		internal static readonly Dictionary<int, LanguageInfo> LanguageItems = new Dictionary<int, LanguageInfo>
		{
			{ 1, new LanguageInfo(1, "de-DE") },
			{ 2, new LanguageInfo(2, "en-US") },
		};

		public LanguageInfo(int id, string cultureName)
		{
			this.Id = id;
			this.Culture = CultureInfo.GetCultureInfo(cultureName);
		}

		public int Id { get; }

		public CultureInfo Culture { get; }

		// The text the language box shows.
		public override string ToString()
		{
			return this.Culture.NativeName;
		}
	}
}
