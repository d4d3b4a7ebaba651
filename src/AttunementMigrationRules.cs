using System;
using System.Collections.Generic;

namespace CyriBex.Skills
{
	// One-time migration that switches off the given powers, recorded by a version key.
	public static class AttunementMigrationRules
	{
		public const string VersionKey = "mw.ski.migration.passive_switches";
		public const string Version = "1";

		public static void Apply(IDictionary<string, string> data, IEnumerable<string> disabled)
		{
			string legacy;
			// Runs only when the stored version differs from Version. Once it is written, later
			// calls do nothing. disabled must not be null.
			if (data == null || (data.TryGetValue(VersionKey, out legacy) && legacy == Version)) return;
			foreach (var power in disabled) data[AttunementRules.FlagPrefix + power] = "false";
			data[VersionKey] = Version;
		}
	}
}
