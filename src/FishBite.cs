/*
 * Adds two things to fishing: a sound when a fish bites and a shorter wander for fish near a float
 * that could take them. FishingLoop's bite postfix calls Heard. On its first use, Heard takes the
 * first clip it finds in a game sound prefab, along with that sound's pitch, volume and mixer
 * group. It then plays the clip through one persistent 2D audio source. A Harmony postfix on
 * Fish.RandomizeWaypoint halves the new swim timer when FloatInReach finds a float that would take
 * the bait. One toggle gates both, and the teardown callback unpatches and destroys the sound
 * host.
 */
using BepInEx;
using HarmonyLib;
using CyriBex.Core;
using CyriBex.UI;
using UnityEngine;
using UnityEngine.Audio;

namespace CyriBex.Skills
{
    /// <summary>A bite a player can hear: a game sound is played when a fish bites the local
    /// player's float.
    ///  A fish can also be made to head for a float sooner: while a float that would take its
    /// bait sits within reach, the fish's wander is cut short.</summary>
    internal static class FishBite
    {
        private static Setting<bool> _on;
        /// <summary>
        /// False before Init and after teardown, when _on is null.
        /// </summary>
        internal static bool On { get { return _on != null && _on.Value; } }

        /// <summary>
        /// Ready builds the host, source and clip once and reuses them; pitch and volume stay 1
        /// until a sound is found.
        /// </summary>
        private static GameObject _host;
        private static AudioSource _source;
        private static AudioClip _clip;
        private static float _pitch = 1f;
        private static float _volume = 1f;

        /// <summary>
        /// If ZNetScene lacks this prefab, Ready warns once and returns false, so no bite sound
        /// plays.
        /// </summary>
        internal const string SoundPrefab = "sfx_reload_done";

        internal static void Init(SettingsPage page)
        {
            _on = page.Toggle("fish_bite", "Fish bite sooner", true);
            var harmony = new Harmony("miteren.cyribex.skills.fishbite");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "fish bite");
            // Destroys the audio host and clears the cached source and clip, so a later Ready
            // would rebuild them.
            Ledger.Add("fish bite", delegate
            {
                harmony.UnpatchSelf();
                _clip = null;
                if (_host != null) Object.Destroy(_host);
                _host = null;
                _source = null;
                _on = null;
            });
        }

        /// <summary>True when a float other than the one the fish last failed on stands within
        ///  reach of the fish and has a chance of taking it.</summary>
        private static bool FloatInReach(Fish fish)
        {
            // correctBait is passed by ref to FloatReach.BaitChance; only a return value above
            // zero decides here.
            bool correctBait = false;
            foreach (FishingFloat flo in FishingFloat.GetAllInstances())
            {
                // The float the fish last failed on is never counted.
                if (flo == null || ReferenceEquals(flo, fish.m_failedBait)) continue;
                if (!FloatReach.InReach(fish, flo)) continue;
                // The first float in reach with a positive chance ends the search.
                if (FloatReach.BaitChance(fish, flo, ref correctBait) > 0f) return true;
            }
            return false;
        }

        internal static void Heard()
        {
            // Pitch is set on the source before each shot because PlayOneShot takes only a volume.
            if (!On || !Ready()) return;
            _source.pitch = _pitch;
            _source.PlayOneShot(_clip, _volume);
        }

        private static bool Ready()
        {
            // Once source and clip exist, later calls skip the lookup.
            if (_source != null && _clip != null) return true;
            GameObject prefab = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(SoundPrefab);
            if (prefab == null) { MwLog.WarnOnce("skills.fishbite.sound",
                "Fish bite: the game's sound " + SoundPrefab + " is missing"); return false; }

            // Scans the prefab's ZSFX components, inactive ones included, and takes the first that
            // has a non-null clip. That component also supplies the pitch, the volume and, if it
            // has an AudioSource, the mixer group.
            _clip = null;
            AudioMixerGroup group = null;
            ZSFX[] sfx = prefab.GetComponentsInChildren<ZSFX>(true);
            for (int i = 0; i < sfx.Length; i++)
            {
                foreach (AudioClip c in sfx[i].m_audioClips)
                {
                    if (c != null) { _clip = c; break; }
                }
                if (_clip == null) continue;
                // Each range is reduced to its midpoint; e.g. a pitch range of 0.9 to 1.1 gives
                // 1.0.
                _pitch = FishBiteRules.Middle(sfx[i].m_minPitch, sfx[i].m_maxPitch);
                _volume = FishBiteRules.Middle(sfx[i].m_minVol, sfx[i].m_maxVol);
                AudioSource src = sfx[i].GetComponent<AudioSource>();
                if (src != null) group = src.outputAudioMixerGroup;
                break;
            }
            if (_clip == null) { MwLog.WarnOnce("skills.fishbite.clip",
                "Fish bite: " + SoundPrefab + " has no sound"); return false; }

            // The host survives scene loads so one source serves every bite; spatialBlend 0 plays
            // it without position.
            if (_host == null)
            {
                _host = new GameObject("CyriBex.FishBite");
                Object.DontDestroyOnLoad(_host);
                LedgerTrack.Object(_host, "fish bite sound");
                _source = _host.AddComponent<AudioSource>();
                _source.playOnAwake = false;
                _source.spatialBlend = 0f;
            }
            // With no group from the sound, the first master-mixer group matching "SFX" is used;
            // with none, the group stays null.
            if (group == null && AudioMan.instance != null && AudioMan.instance.m_masterMixer != null)
            {
                AudioMixerGroup[] sfxGroups = AudioMan.instance.m_masterMixer.FindMatchingGroups("SFX");
                if (sfxGroups != null && sfxGroups.Length > 0) group = sfxGroups[0];
            }
            _source.outputAudioMixerGroup = group;
            return true;
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(Fish), nameof(Fish.RandomizeWaypoint))]
            [HarmonyPostfix]
            private static void Sooner(Fish __instance, bool canHook, bool __result)
            {
                // Only a successful waypoint choice for a fish that may hook and is not already
                // heading for a float gets shortened.
                if (!FishBiteRules.Looks(On, __result, canHook, __instance.m_waypointFF != null)) return;
                // Example: a 6 second wander becomes 3 when a float in reach would take the bait,
                // and stays 6 otherwise.
                __instance.m_swimTimer = FishBiteRules.Wait(__instance.m_swimTimer, FloatInReach(__instance));
            }
        }
    }

    /// <summary>When a fish's wander is cut short for a float, and by how much.</summary>
    public static class FishBiteRules
    {
        /// <summary>The fraction of its wander a fish has left once a float that would take the
        ///  bait waits within range.</summary>
        public const float WaitKept = 0.5f;

        /// <summary>
        /// All four must hold: feature on, the waypoint call returned true, hooking allowed, and no
        /// float already targeted.
        /// </summary>
        public static bool Looks(bool on, bool chose, bool mayHook, bool headingForAFloat)
        {
            return on && chose && mayHook && !headingForAFloat;
        }

        /// <summary>The swim timer left once `wander` was set, given whether a float in reach
        ///  would take the bait. A timer that is not a positive finite number is left alone.</summary>
        public static float Wait(float wander, bool floatInReach)
        {
            // NaN, infinite, zero or negative timers come back unchanged.
            if (!floatInReach || float.IsNaN(wander) || float.IsInfinity(wander) || wander <= 0f) return wander;
            return wander * WaitKept;
        }

        /// <summary>The middle of a pitch or volume range. A low end that is not finite reads as 1;
        ///  a high end that is not finite or lies below the low end reads as the low end.</summary>
        public static float Middle(float low, float high)
        {
            // Example: low 0.8 and high 1.2 give 1.0; low 0.8 with high NaN or 0.5 gives 0.8; a
            // NaN low gives 1.
            if (float.IsNaN(low) || float.IsInfinity(low)) return 1f;
            return float.IsNaN(high) || float.IsInfinity(high) || high < low
                ? low : low + (high - low) * 0.5f;
        }
    }
}
