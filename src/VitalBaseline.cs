using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using CyriBex.Core;

namespace CyriBex.Skills
{
    /// <summary>
    /// Keeps the learned vital baselines as an orphaned entry of a config file,
    /// so they are kept without a bound setting.
    /// </summary>
    public static class VitalBaseline
    {
        /// <summary>
        /// No setting binds this definition, so its value lives only in the orphan map.
        /// </summary>
        private static readonly ConfigDefinition Stamp =
            new ConfigDefinition("Migration", "vitals_base_v1");

        /// <summary>
        /// Reflected fields are cached once found; a failed lookup is retried on the next call.
        /// </summary>
        private static FieldInfo _defaultField;
        private static FieldInfo _entryField;

        /// <summary>Reads from the orphan map, the way ConfigFile reads its own.</summary>
        public static string Read(ConfigFile config)
        {
            if (config == null)
            {
                return null;
            }

            string value;
            // Null when nothing has been stored yet.
            return Orphans(config).TryGetValue(Stamp, out value) ? value : null;
        }

        /// <summary>All learned pairs live under this one key; none is ever pruned.</summary>
        public static void Remember(ConfigFile config, string key, float value)
        {
            if (config == null)
            {
                return;
            }

            var orphans = Orphans(config);
            string previous;
            orphans.TryGetValue(Stamp, out previous);
            var next = VitalRules.Remember(previous, key, value);
            // An unchanged stamp skips the save, so repeated identical readings never rewrite the
            // file.
            if (next == (previous ?? ""))
            {
                return;
            }

            // The orphan map is updated before saving, so the saved file carries the new stamp.
            orphans[Stamp] = next;
            config.Save();
        }

        /// <summary>
        /// Moves a numeric setting's DEFAULT to the captured game value; a value
        /// still at the previous default follows it.
        /// </summary>
        public static void Retarget(Setting<float> setting, float captured, float previous)
        {
            if (setting == null)
            {
                return;
            }

            if (_entryField == null)
            {
                // The entry is read from a private field by name. If that field is absent the call
                // throws rather than silently skipping.
                _entryField = typeof(Setting<float>).GetField("_entry", BindingFlags.Instance | BindingFlags.NonPublic);
            }

            if (_entryField == null)
            {
                throw new InvalidOperationException("config default cannot be retargeted");
            }

            Retarget(_entryField.GetValue(setting) as ConfigEntry<float>, captured, previous);
        }

        /// <summary>Retargets one entry's default directly; <see cref="Retarget(Setting{float}, float, float)" /> passes its entry through here.</summary>
        public static void Retarget(ConfigEntry<float> entry, float captured, float previous)
        {
            if (entry == null)
            {
                return;
            }

            if (_defaultField == null)
            {
                // DefaultValue has no public setter, so its backing field is written by
                // reflection.
                _defaultField = typeof(ConfigEntryBase).GetField(
                    "<DefaultValue>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
            }

            if (_defaultField == null)
            {
                throw new InvalidOperationException("config default cannot be retargeted");
            }

            // The default always moves, whatever the current value.
            _defaultField.SetValue(entry, captured);
            // The value follows only while it still equals the previous default and the capture is
            // a real change: previous 25, captured 30 and value 25 give 30, while value 40 stays.
            if (!VitalRules.Differs(entry.Value, previous) && VitalRules.Differs(captured, previous))
            {
                entry.Value = VitalRules.Kept(entry.Value, previous, captured);
            }
        }

        private static Dictionary<ConfigDefinition, string> Orphans(ConfigFile config)
        {
            // Without the map, a later save would wipe the learned rows.
            var property = typeof(ConfigFile).GetProperty(
                "OrphanedEntries", BindingFlags.Instance | BindingFlags.NonPublic);
            var value = property == null ? null : property.GetValue(config, null)
                as Dictionary<ConfigDefinition, string>;
            if (value == null)
            {
                throw new InvalidOperationException("Cannot retain the learned player base");
            }

            return value;
        }
    }
}
