using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TrollReplacer
{
    // ------------------------------------------------------------------ //
    //  Harmony-Patches
    // ------------------------------------------------------------------ //

    [HarmonyPatch(typeof(AudioSource), "clip", MethodType.Setter)]
    internal static class AudioSource_SetClip_Patch
    {
        /// <summary>
        /// __0 is the value being assigned to AudioSource.clip; because it is passed by ref,
        /// overwriting it makes the setter store the replacement instead. A null clip yields a null
        /// replacement, so the assignment goes through untouched.
        /// </summary>
        static void Prefix(AudioSource __instance, ref AudioClip __0)
        {
            try
            {
                AudioClip repl = Plugin.GetReplacement(__0, __instance.gameObject);
                if (repl != null) __0 = repl;
            }
            catch (Exception ex) { Plugin.LogErrorOnce(ex); }
        }
    }

    /// <summary>
    /// Only the clip argument of PlayOneShot(clip, volumeScale) is swapped; the volume scale passes
    /// through as the caller gave it.
    /// </summary>
    [HarmonyPatch(typeof(AudioSource), "PlayOneShot", new Type[] { typeof(AudioClip), typeof(float) })]
    internal static class AudioSource_PlayOneShot2_Patch
    {
        static void Prefix(AudioSource __instance, ref AudioClip __0)
        {
            try
            {
                AudioClip repl = Plugin.GetReplacement(__0, __instance.gameObject);
                if (repl != null) __0 = repl;
            }
            catch (Exception ex) { Plugin.LogErrorOnce(ex); }
        }
    }

    /// <summary>
    /// The one-argument PlayOneShot overload is a separate method, so it needs its own patch class
    /// with its own parameter list.
    /// </summary>
    [HarmonyPatch(typeof(AudioSource), "PlayOneShot", new Type[] { typeof(AudioClip) })]
    internal static class AudioSource_PlayOneShot1_Patch
    {
        static void Prefix(AudioSource __instance, ref AudioClip __0)
        {
            try
            {
                AudioClip repl = Plugin.GetReplacement(__0, __instance.gameObject);
                if (repl != null) __0 = repl;
            }
            catch (Exception ex) { Plugin.LogErrorOnce(ex); }
        }
    }

    /// <summary>
    /// Parameterless Play uses whatever clip was assigned earlier, which may have passed through
    /// the setter hook before the replacement existed and so stayed original; it is checked again
    /// here.
    /// </summary>
    [HarmonyPatch(typeof(AudioSource), "Play", new Type[] { })]
    internal static class AudioSource_Play_Patch
    {
        static void Prefix(AudioSource __instance)
        {
            try
            {
                AudioClip clip = __instance.clip;
                if (clip == null) return;
                AudioClip repl = Plugin.GetReplacement(clip, __instance.gameObject);
                // Assigning through the property runs the setter prefix again, where
                // GetReplacement recognises the replacement by reference and returns null, so this
                // cannot loop or count twice.
                if (repl != null) __instance.clip = repl;
            }
            catch (Exception ex) { Plugin.LogErrorOnce(ex); }
        }
    }

    // ------------------------------------------------------------------ //
    //  ZSFX-Patches
    //
    //  ZSFX ist der zentrale Sound-Baustein: ZSFX.Play() waehlt einen
    //  zufaelligen Clip aus dem Array m_audioClips und startet ihn. Dort
    //  tauschen wir einfach den Inhalt des Arrays.
    // ------------------------------------------------------------------ //

    [HarmonyPatch(typeof(ZSFX), "Awake")]
    internal static class ZSFX_Awake_Patch
    {
        /// <summary>
        /// The prefix rewrites the array as it was deserialized, and the postfix checks it again in
        /// case Awake changed it; entries already replaced are skipped by GetReplacement's
        /// reference check.
        /// </summary>
        static void Prefix(ZSFX __instance) { Plugin.ReplaceInZsfx(__instance); }
        static void Postfix(ZSFX __instance) { Plugin.ReplaceInZsfx(__instance); }
    }

    [HarmonyPatch]
    internal static class ZSFX_Play_Patch
    {
        /// <summary>
        /// Resolves ZSFX.Play() with no parameters; any exception during lookup is turned into
        /// null, so the patch is simply left out.
        /// </summary>
        static MethodBase Find()
        {
            try { return AccessTools.Method(typeof(ZSFX), "Play", new Type[] { }); }
            catch { return null; }
        }
        /// <summary>
        /// When Prepare returns false, Harmony skips this patch class instead of failing on a
        /// missing target.
        /// </summary>
        static bool Prepare() { return Find() != null; }
        static MethodBase TargetMethod() { return Find(); }

        /// <summary>
        /// Runs before Play picks its random entry from m_audioClips, so the pick can already land
        /// on the replacement.
        /// </summary>
        static void Prefix(ZSFX __instance) { Plugin.ReplaceInZsfx(__instance); }
    }

    // ------------------------------------------------------------------ //
    //  Wächter für Effekt-Prefabs
    // ------------------------------------------------------------------ //

    [HarmonyPatch]
    internal static class Character_Init_Patch
    {
        /// <summary>
        /// DeclaredMethod only finds Awake or Start declared on Character itself; a name that is
        /// absent is skipped. If both exist, both are patched, so OnCharacterAwake can run twice
        /// per spawn, which TrollScanner's _done set absorbs.
        /// </summary>
        static List<MethodBase> Find()
        {
            var list = new List<MethodBase>();
            foreach (string name in new string[] { "Awake", "Start" })
            {
                MethodBase m = null;
                try { m = AccessTools.DeclaredMethod(typeof(Character), name); } catch { }
                if (m != null) list.Add(m);
            }
            return list;
        }
        static bool Prepare() { return Find().Any(); }
        static IEnumerable<MethodBase> TargetMethods() { return Find(); }

        /// <summary>
        /// A postfix, so the creature's components and fields have been set up by Awake or Start
        /// before they are scanned.
        /// </summary>
        static void Postfix(Character __instance) { TrollScanner.OnCharacterAwake(__instance); }
    }

    /// <summary>
    /// All state lives in static members so that the static Harmony patch classes and TrollScanner
    /// can reach it without a plugin instance.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.ixvilin.trollreplacer.v2";
        public const string PluginName = "Troll Replacer";
        public const string PluginVersion = "2.1.2";

        internal static ManualLogSource Log;

        internal static ConfigEntry<string> MatchKeywords;
        internal static ConfigEntry<string> ExcludeKeywords;
        internal static ConfigEntry<string> ReplacementFileName;
        internal static ConfigEntry<float> VolumeBoost;
        /// <summary>
        /// Stored under [Internal]; MigrateOldConfig compares it with CurrentConfigVersion to run
        /// each migration at most once per config file.
        /// </summary>
        static ConfigEntry<int> _configVersion;
        const int CurrentConfigVersion = 2;
        internal static ConfigEntry<bool> ReplaceEffectPrefabs;
        internal static ConfigEntry<bool> LogUniqueSounds;
        internal static ConfigEntry<bool> LogAllClipNames;

        static ConfigFile _configFile;
        /// <summary>
        /// Falls back to "." when the DLL's directory cannot be determined, so Path.Combine in
        /// LoadData still gets a usable base.
        /// </summary>
        static string _pluginDir = ".";

        /// <summary>
        /// Holds the parsed and already boosted samples; Replacement builds _clip from it. _clip
        /// stays null until that build succeeds, and GetReplacement compares against it to
        /// recognise its own output.
        /// </summary>
        static WavLoader.WavData _data;
        static AudioClip _clip;
        /// <summary>
        /// Keys are "clip|owner" pairs for LogUnique; one extra sentinel entry marks that the limit
        /// message was written.
        /// </summary>
        static readonly HashSet<string> _seen = new HashSet<string>();

        /// <summary>
        /// Counters that cap noise: clip creation is retried at most 3 times, errors are logged at
        /// most 5 times, and match lines at most 40 times, while _totalReplaced numbers every hit.
        /// </summary>
        static int _createFailures;
        static int _errors;
        static int _matchLogs;
        static int _totalReplaced;

        const int MaxUniqueLogs = 400;

        /// <summary>
        /// The order matters: MatchKeywords must be bound before MigrateOldConfig reads it, and the
        /// patches go live before any audio is loaded. That is acceptable because GetReplacement
        /// returns null while no replacement exists.
        /// </summary>
        void Awake()
        {
            try
            {
                Log = Logger;
                _configFile = Config;
                _pluginDir = Path.GetDirectoryName(Info.Location) ?? ".";

                MatchKeywords = Config.Bind("General", "MatchKeywords", "troll_attacking",
                    "Kommagetrennte Suchbegriffe (Gross-/Kleinschreibung egal). Ersetzt wird, wenn der Clip-Name ODER der Name des abspielenden Objekts einen davon enthaelt. Standard: NUR das Angriffsbruellen (sfx_troll_attacking) - Treffer/Idle/Alarm/Tod bleiben unangetastet.");
                ExcludeKeywords = Config.Bind("General", "ExcludeKeywords", "step,walk,foot,run,jump,swim",
                    "Kommagetrennte Begriffe, die NICHT ersetzt werden (z.B. Schrittgeraeusche). Leer = alles ersetzen.");
                ReplacementFileName = Config.Bind("General", "ReplacementFileName", "TROLL.wav",
                    "OPTIONAL: Eigene Audiodatei neben der DLL, die die eingebettete ersetzt. Jede WAV geht (8/16/24/32-bit, Float, Stereo). Ist die Datei nicht da, wird die eingebettete benutzt.");
                ReplaceEffectPrefabs = Config.Bind("Advanced", "ReplaceTrollEffectPrefabs", true,
                    "Wenn true: Die Sound-Effekte, die ein Troll ueber seine eigenen Effektlisten (Alarm/Idle/Tod/Treffer) abspielt, werden direkt umgestellt - unabhaengig von den Clip-Namen.");
                VolumeBoost = Config.Bind("General", "VolumeBoost", 3.0f,
                    "Verstaerkungsfaktor fuer die Lautstaerke (3.0 = 300% / dreifache Lautstaerke). Wird direkt auf die Samples angewendet, bevor der Clip erzeugt wird. Bei hohen Werten kann es zu Verzerrungen (Clipping) kommen, wenn das Original schon laut war - das ist bei so einem Boost gewollt/normal.");
                LogUniqueSounds = Config.Bind("Debug", "LogUniqueSounds", true,
                    "Schreibt jeden verschiedenen Sound (max. 400) einmalig ins Log. Hilft, echte Namen zu finden.");
                LogAllClipNames = Config.Bind("Debug", "LogAllClipNames", false,
                    "Schreibt JEDEN Abspielvorgang ins Log (sehr viel Text!).");

                MigrateOldConfig();

                Log.LogInfo("[TrollReplacer] v" + PluginVersion + " startet. DLL-Ordner: " + _pluginDir);
                Log.LogInfo("[TrollReplacer] Suchbegriffe='" + MatchKeywords.Value +
                    "' Ausschluss='" + ExcludeKeywords.Value +
                    "' EffektPrefabs=" + ReplaceEffectPrefabs.Value +
                    " VolumeBoost=x" + VolumeBoost.Value);

                ApplyPatches();
                StartCoroutine(LoadRoutine());
            }
            catch (Exception ex)
            {
                if (Log != null) Log.LogError("[TrollReplacer] Fehler beim Start: " + ex);
            }
        }

        /// <summary>
        /// Hebt den alten Standardwert MatchKeywords=troll einmalig auf den
        /// neuen Standard an (ConfigVersion-Flag, danach nie wieder -
        /// eigene Anpassungen bleiben unangetastet).
        /// </summary>
        static void MigrateOldConfig()
        {
            // A config file without this key gets the default 0, so migration runs once and then
            // writes CurrentConfigVersion. Example: an old file with MatchKeywords=troll reads
            // version 0 and is raised to troll_attacking and version 2; on the next start the
            // early return skips everything.
            _configVersion = _configFile.Bind("Internal", "ConfigVersion", 0,
                "Interner Zaehler fuer automatische Config-Migrationen. Nicht manuell aendern.");
            if (_configVersion.Value >= CurrentConfigVersion) return;

            // Exact, case-sensitive comparison: any value the user changed, such as "troll,bat" or
            // "Troll", is left as it is.
            if (_configVersion.Value < 2 && MatchKeywords.Value == "troll")
            {
                Log.LogInfo("[TrollReplacer] Config-Migration: MatchKeywords war noch der alte Standardwert 'troll' -> auf neuen Standard 'troll_attacking' angehoben. (Eigene Anpassungen waeren hiervon nicht betroffen gewesen.)");
                MatchKeywords.Value = "troll_attacking";
            }
            _configVersion.Value = CurrentConfigVersion;
        }

        /// <summary>
        /// ApplyPatches patches only the types listed here, so a new patch class has no effect
        /// until it is added to this array.
        /// </summary>
        static readonly Type[] PatchTypes = new Type[]
        {
            typeof(AudioSource_SetClip_Patch),
            typeof(AudioSource_PlayOneShot2_Patch),
            typeof(AudioSource_PlayOneShot1_Patch),
            typeof(AudioSource_Play_Patch),
            typeof(ZSFX_Awake_Patch),
            typeof(ZSFX_Play_Patch),
            typeof(Character_Init_Patch)
        };

        /// <summary>
        /// Patching one class per call means a missing target or a Harmony error only drops that
        /// class. Each failure is recorded as name, exception type and message and written in one
        /// warning, while the others stay active under the shared PluginGuid id.
        /// </summary>
        static void ApplyPatches()
        {
            int applied = 0;
            StringBuilder failed = new StringBuilder();
            foreach (var t in PatchTypes)
            {
                try { Harmony.CreateAndPatchAll(t, PluginGuid); applied++; }
                catch (Exception ex) { failed.Append(t.Name).Append(" (").Append(ex.GetType().Name).Append(": ").Append(ex.Message).Append(")  "); }
            }
            Log.LogInfo("[TrollReplacer] Patches angewendet: " + applied + " von " + PatchTypes.Length);
            if (failed.Length > 0) Log.LogWarning("[TrollReplacer] Folgende Patches sind ausgefallen (der Rest laeuft weiter): " + failed);
        }

        /// <summary>
        /// Yields two frames before loading, then reads Replacement once so the clip is created now
        /// and readiness is logged, rather than being built on the first matching sound.
        /// </summary>
        IEnumerator LoadRoutine()
        {
            yield return null;
            yield return null;
            try
            {
                LoadData();
                AudioClip clip = Replacement;
                if (clip != null)
                    Log.LogInfo("[TrollReplacer] BEREIT - Ersatz-Sound aktiv (" + clip.length.ToString("0.00") + " s).");
                else
                    Log.LogError("[TrollReplacer] NICHT BEREIT - kein Ersatz-Sound verfuegbar, siehe Meldungen oben.");
            }
            catch (Exception ex) { Log.LogError("[TrollReplacer] Fehler beim Laden: " + ex); }
        }

        /// <summary>
        /// Builds the clip on first successful access: one channel, one sample frame per element of
        /// Samples, at the parsed sample rate, not streamed. _clip is set only after SetData
        /// returns true, so a half-filled clip is never cached. After three failed attempts, every
        /// later call returns null without trying again, and callers keep the original sound.
        /// </summary>
        internal static AudioClip Replacement
        {
            get
            {
                if (_clip != null) return _clip;
                if (_data == null || _createFailures >= 3) return null;
                try
                {
                    AudioClip c = AudioClip.Create("custom_replacement_clip", _data.Samples.Length, 1, _data.SampleRate, false);
                    if (c == null) throw new Exception("AudioClip.Create lieferte null");
                    if (!CallSetData(c, _data.Samples)) throw new Exception("SetData lieferte false");
                    // HideAndDontSave keeps the clip out of the hierarchy and out of scene saving
                    // and unused-asset unloading, so it survives scene changes.
                    c.hideFlags = HideFlags.HideAndDontSave;
                    _clip = c;
                }
                catch (Exception ex)
                {
                    _createFailures++;
                    Log.LogError("[TrollReplacer] Ersatz-Clip konnte nicht erzeugt werden (Versuch " + _createFailures + "): " + ex.Message);
                    return null;
                }
                return _clip;
            }
        }

        /// <summary>
        /// The external file is tried first, but only when the name is non-empty and the file
        /// exists; a parse failure there falls back to the embedded WAV. If both fail, _data stays
        /// null and Replacement returns null from then on. LoadData is called only from
        /// LoadRoutine, so the boost is applied to the samples just once.
        /// </summary>
        static void LoadData()
        {
            WavLoader.WavData data = null;
            string sourceDesc = null;

            string fileName = ReplacementFileName.Value;
            if (!string.IsNullOrEmpty(fileName))
            {
                // If the configured name is an absolute path, Path.Combine returns it unchanged,
                // so a file outside the plugin folder can be named.
                string externalPath = Path.Combine(_pluginDir, fileName);
                if (File.Exists(externalPath))
                {
                    try
                    {
                        data = WavLoader.Parse(File.ReadAllBytes(externalPath));
                        sourceDesc = "externe Datei " + externalPath;
                    }
                    catch (Exception ex)
                    {
                        Log.LogWarning("[TrollReplacer] Externe Datei '" + externalPath + "' unbrauchbar (" + ex.Message + "). Nutze stattdessen die eingebettete.");
                    }
                }
            }

            if (data == null)
            {
                try
                {
                    byte[] bytes = ReadEmbedded();
                    if (bytes == null) Log.LogError("[TrollReplacer] Eingebettete Audiodatei nicht im DLL gefunden.");
                    else
                    {
                        data = WavLoader.Parse(bytes);
                        sourceDesc = "eingebettete Datei";
                    }
                }
                catch (Exception ex) { Log.LogError("[TrollReplacer] Eingebettete Audiodatei unbrauchbar: " + ex.Message); }
            }

            if (data == null) return;

            // The boost is applied before _data is published, so Replacement only ever sees
            // boosted samples.
            ApplyVolumeBoost(data);
            _data = data;
            Log.LogInfo("[TrollReplacer] Audio geladen aus " + sourceDesc + ": " + data.Samples.Length + " Samples, " +
                        data.SampleRate + " Hz, Original " + data.SourceChannels + " Kanal/" + data.SourceBits + "-bit, Spitzenpegel nach Boost " + data.Peak.ToString("0.00"));
            // A peak below 0.001 of full scale after boosting is reported as practically silent.
            if (data.Peak < 0.001f)
                Log.LogWarning("[TrollReplacer] ACHTUNG: Die Audiodatei ist praktisch stumm!");
        }

        /// <summary>
        /// Multiplies every sample in place, clamps it to [-1, 1], counts the clamped samples and
        /// recomputes Peak. Example with boost 3: 0.25 becomes 0.75, while -0.5 becomes -1.5, is
        /// clamped to -1 and counted. A boost of exactly 1 returns early and keeps the Peak set by
        /// the parser.
        /// </summary>
        static void ApplyVolumeBoost(WavLoader.WavData data)
        {
            float boost = VolumeBoost.Value;
            if (boost == 1f) return;
            float[] samples = data.Samples;
            int clipped = 0;
            float newPeak = 0f;
            for (int i = 0; i < samples.Length; i++)
            {
                float v = samples[i] * boost;
                if (v > 1f) { v = 1f; clipped++; }
                else if (v < -1f) { v = -1f; clipped++; }
                samples[i] = v;
                float a = v < 0f ? -v : v;
                if (a > newPeak) newPeak = a;
            }
            data.Peak = newPeak;
            if (clipped > 0)
                Log.LogWarning("[TrollReplacer] Lautstaerke-Boost x" + boost.ToString("0.0") + " angewendet - " + clipped + " von " + samples.Length + " Samples wurden dabei gekappt (haerterer/verzerrter Klang, aber lauter).");
            else
                Log.LogInfo("[TrollReplacer] Lautstaerke-Boost x" + boost.ToString("0.0") + " angewendet, keine Kappung noetig.");
        }

        /// <summary>
        /// Looks for a resource named exactly "TROLL.wav" first, then takes the first resource
        /// whose name ends in .wav, in the order GetManifestResourceNames returns them. It returns
        /// null when there is none, and the stream is disposed after copying.
        /// </summary>
        static byte[] ReadEmbedded()
        {
            Assembly asm = typeof(Plugin).Assembly;
            Stream s = asm.GetManifestResourceStream("TROLL.wav");
            if (s == null)
            {
                foreach (string n in asm.GetManifestResourceNames())
                {
                    if (n.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                    {
                        s = asm.GetManifestResourceStream(n);
                        break;
                    }
                }
            }
            if (s == null) return null;
            using (s)
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        static readonly Type[] SetDataParamTypes = new Type[] { typeof(float[]), typeof(int) };
        static MethodInfo _setDataMethod;
        /// <summary>
        /// Calls AudioClip.SetData(float[], int) through reflection with offset 0. The MethodInfo
        /// is looked up once and cached, and a missing method throws, which Replacement counts as a
        /// failed attempt.
        /// </summary>
        static bool CallSetData(AudioClip clip, float[] samples)
        {
            if (_setDataMethod == null)
            {
                _setDataMethod = typeof(AudioClip).GetMethod("SetData", SetDataParamTypes);
                if (_setDataMethod == null) throw new Exception("AudioClip.SetData(float[], int) wurde nicht gefunden.");
            }
            return (bool)_setDataMethod.Invoke(clip, new object[] { samples, 0 });
        }

        // ------------------------------------------------------------------ //
        //  Suchbegriff-Filter
        // ------------------------------------------------------------------ //

        /// <summary>
        /// Kommagetrennte Suchbegriffe in ein String[] zerlegen (getrimmt,
        /// klein geschrieben, leere Eintraege entfallen). Neu zerlegt wird nur,
        /// wenn sich der Config-Wert geaendert hat.
        /// </summary>
        sealed class KeywordSet
        {
            /// <summary>
            /// _raw starts as null, so the first Get always splits, even for an empty string.
            /// Example: " Troll_Attacking , ,Roar" becomes ["troll_attacking", "roar"]. An empty
            /// list makes AnyContains false, so empty MatchKeywords replaces nothing and empty
            /// ExcludeKeywords excludes nothing.
            /// </summary>
            string _raw;
            string[] _parts = new string[0];

            public string[] Get(string raw)
            {
                raw = raw ?? "";
                if (raw != _raw)
                {
                    _raw = raw;
                    List<string> parts = new List<string>();
                    foreach (string p in raw.Split(new char[] { ',' }))
                    {
                        string t = p.Trim().ToLowerInvariant();
                        if (t.Length > 0) parts.Add(t);
                    }
                    _parts = parts.ToArray();
                }
                return _parts;
            }
        }

        /// <summary>
        /// Two separate caches, so that alternating match and exclude lookups do not make each
        /// other re-split.
        /// </summary>
        static readonly KeywordSet _match = new KeywordSet();
        static readonly KeywordSet _exclude = new KeywordSet();

        /// <summary>
        /// An ordinal substring test, so callers must pass an already lowercased haystack; keywords
        /// are lowercased by KeywordSet. A null or empty haystack never matches.
        /// </summary>
        internal static bool AnyContains(string haystackLower, string[] keywords)
        {
            if (string.IsNullOrEmpty(haystackLower)) return false;
            for (int i = 0; i < keywords.Length; i++)
                if (haystackLower.Contains(keywords[i])) return true;
            return false;
        }

        /// <summary>
        /// The config value is read on every call, so edits made while the game runs take effect;
        /// KeywordSet only splits again when the string differs.
        /// </summary>
        internal static bool MatchesKeywords(string lower) { return AnyContains(lower, _match.Get(MatchKeywords.Value)); }
        internal static bool IsExcluded(string lower) { return AnyContains(lower, _exclude.Get(ExcludeKeywords.Value)); }

        // ------------------------------------------------------------------ //

        static string ChainLower(GameObject go)
        {
            // Builds "self/parent/grandparent/greatgrandparent/" from at most four levels, then
            // appends the root name, all lowercased. Example: "Mouth" under "Visual" under root
            // "Troll(Clone)" gives "mouth/visual/troll(clone)/troll(clone)", because shallow
            // hierarchies repeat the root. Null gives an empty string.
            if (go == null) return "";
            StringBuilder sb = new StringBuilder(96);
            Transform t = go.transform;
            for (int i = 0; t != null && i < 4; t = t.parent, i++)
            {
                sb.Append(t.name).Append('/');
            }
            Transform root = go.transform.root;
            if (root != null) sb.Append(root.name);
            return sb.ToString().ToLowerInvariant();
        }

        /// <summary>
        /// The checks run in this order: a null clip and the replacement itself return null, and
        /// the reference check also keeps the replacement from counting as a new hit. Excludes are
        /// tested only against the clip name and the object's own name, and matches against the
        /// clip name first, then the whole name chain. Example: clip "troll_footstep" with keyword
        /// "troll" is still excluded by "foot".
        /// </summary>
        internal static AudioClip GetReplacement(AudioClip clip, GameObject owner)
        {
            try
            {
                if (clip == null) return null;
                AudioClip repl = _clip;
                // Reads the _clip field instead of Replacement so that this check never triggers
                // clip creation.
                if (repl != null && ReferenceEquals(clip, repl)) return null;

                string clipName = clip.name ?? "";
                string ownerName = owner != null ? owner.name : "";
                string chain = ChainLower(owner);

                if (LogAllClipNames.Value)
                    Log.LogInfo("[TrollReplacer] Abspielen: clip='" + clipName + "' objekt='" + ownerName + "'");

                // Logged before any filtering, so names of sounds that do not match also appear
                // and can be used to choose keywords.
                LogUnique(clipName, ownerName, chain);

                string cl = clipName.ToLowerInvariant();
                string ol = ownerName.ToLowerInvariant();

                if (IsExcluded(cl) || IsExcluded(ol)) return null;

                bool matchClip = MatchesKeywords(cl);
                // The chain includes the owner's own name as its first segment, and is only
                // searched when the clip name did not already match; the log line then reports
                // detection through the object name.
                bool matchOwner = !matchClip && MatchesKeywords(chain);
                if (!matchClip && !matchOwner) return null;

                // Returns null while the clip is not built, so a match before loading leaves the
                // original sound playing.
                repl = Replacement;
                if (repl == null) return null;

                // Every hit is numbered, but only the first 40 are written to the log.
                _totalReplaced++;
                if (_matchLogs < 40)
                {
                    _matchLogs++;
                    Log.LogInfo("[TrollReplacer] TREFFER #" + _totalReplaced + ": clip='" + clipName + "' objekt='" + ownerName + "' (erkannt ueber " + (matchClip ? "Clip-Name" : "Objekt-Name") + ") -> ersetzt");
                }
                return repl;
            }
            catch (Exception ex) { LogErrorOnce(ex); return null; }
        }

        /// <summary>
        /// Rewrites entries of the component's m_audioClips array in place, so later Play calls
        /// pick from the changed array. Entries that are null, excluded or already the replacement
        /// are left as they are.
        /// </summary>
        internal static void ReplaceInZsfx(ZSFX z)
        {
            try
            {
                if (z == null || z.m_audioClips == null) return;
                GameObject go = z.gameObject;
                for (int i = 0; i < z.m_audioClips.Length; i++)
                {
                    AudioClip repl = GetReplacement(z.m_audioClips[i], go);
                    if (repl != null) z.m_audioClips[i] = repl;
                }
            }
            catch (Exception ex) { LogErrorOnce(ex); }
        }

        /// <summary>
        /// The key is the clip name and the owner name only, so the same pair under different
        /// parents is logged once. At 400 entries the "#limit" sentinel raises the count to 401, so
        /// the limit notice prints exactly once and every later call returns at the first check.
        /// </summary>
        static void LogUnique(string clip, string own, string chain)
        {
            if (!LogUniqueSounds.Value) return;
            if (_seen.Count >= MaxUniqueLogs)
            {
                if (_seen.Count == MaxUniqueLogs)
                {
                    _seen.Add("#limit");
                    Log.LogInfo("[TrollReplacer] (Limit von " + MaxUniqueLogs + " verschiedenen Sounds im Log erreicht.)");
                }
                return;
            }
            if (_seen.Add(clip + "|" + own))
                Log.LogInfo("[TrollReplacer] Sound gesehen: clip='" + clip + "' objekt='" + own + "' pfad='" + chain + "'");
        }

        /// <summary>
        /// Despite the name, up to five exceptions from all hooks are logged with their stack
        /// trace; later ones are dropped while the game continues.
        /// </summary>
        internal static void LogErrorOnce(Exception ex)
        {
            if (_errors >= 5) return;
            _errors++;
            if (Log != null) Log.LogError("[TrollReplacer] Interner Fehler (Spiel laeuft weiter): " + ex);
        }
    }

    // ------------------------------------------------------------------ //
    //  Scanner fuer Effekt-Prefabs
    //
    //  Manche Stimmen eines Wesens stehen nicht im Clip-Namen, sondern
    //  in einem Effekt-Listenfeld (Typ EffectList), ueber das der Sound
    //  abgespielt wird. Fuer jedes Wesen, dessen Name zu den Suchbegriffen
    //  passt, werden alle EffectList-Felder direkt gelesen, jeder
    //  referenzierte Prefab ins Log geschrieben und passende Prefabs
    //  umgestellt.
    // ------------------------------------------------------------------ //

    internal static class TrollScanner
    {
        /// <summary>
        /// _done holds cleaned creature names whose scan ran with the clip available;
        /// _patchedPrefabs holds instance IDs of prefabs already rewritten, so each prefab is
        /// changed at most once.
        /// </summary>
        static readonly HashSet<string> _done = new HashSet<string>();
        static readonly HashSet<int> _patchedPrefabs = new HashSet<int>();

        // Feldnamen, die klar nach "Stimme/Effekt" klingen. Gegenprobe: Namen
        // wie m_footstepEffect oder m_walkSound bleiben ausgespart.
        static readonly string[] VoiceHints = new string[]
        {
            "alert", "idle", "death", "dead", "hit", "crit", "backstab",
            "pain", "taunt", "roar", "voice", "sound", "growl", "scream"
        };
        /// <summary>
        /// A field counts as a voice list only if its lowercased name contains a voice hint and no
        /// skip hint. Example: "m_deathEffects" qualifies through "death", but "m_burnSound"
        /// contains "sound" and also "burn", so the skip wins.
        /// </summary>
        static readonly string[] SkipHints = new string[]
        {
            "foot", "step", "walk", "run", "jump", "land", "swim", "water",
            "slide", "fall", "burn", "fire"
        };

        /// <summary>
        /// The object name has "(Clone)" removed and is trimmed, so "Troll(Clone)" is checked as
        /// "Troll". With the default keyword troll_attacking, "troll" does not contain the keyword,
        /// so the scan only runs for creatures whose name contains a configured keyword.
        /// </summary>
        internal static void OnCharacterAwake(Character c)
        {
            try
            {
                if (c == null) return;
                string raw = c.gameObject.name.Replace("(Clone)", "").Trim();
                if (!Plugin.MatchesKeywords(raw.ToLowerInvariant())) return;
                // Nur einmal je Wesensart scannen, sobald der Ersatz-Clip
                // dabei schon geladen war.
                if (_done.Contains(raw)) return;

                // This snapshot decides whether prefabs are patched and whether the name is marked
                // done; without the clip the scan only logs and repeats on the next spawn.
                bool haveClip = Plugin.Replacement != null;
                Plugin.Log.LogInfo("[TrollReplacer] Passendes Wesen gefunden: '" + raw + "' - untersuche seine Sound-Effekte:");

                int patched = 0;
                Component[] comps = c.gameObject.GetComponents<Component>();
                for (int i = 0; i < comps.Length; i++)
                {
                    Component comp = comps[i];
                    if (comp == null) continue;
                    Type t = comp.GetType();
                    // Walks each component's type hierarchy with DeclaredOnly, so private fields
                    // of base classes are found and each level's fields are read once. The walk
                    // stops at MonoBehaviour or object.
                    while (t != null && t != typeof(MonoBehaviour) && t != typeof(object))
                    {
                        FieldInfo[] fields = t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                        for (int f = 0; f < fields.Length; f++)
                        {
                            FieldInfo fi = fields[f];
                            // Only the simple type name is compared, so any type called EffectList
                            // qualifies, whatever its namespace.
                            if (fi.FieldType.Name != "EffectList") continue;
                            object list = fi.GetValue(comp);
                            if (list == null) continue;
                            patched += HandleList(t.Name, fi.Name, list, haveClip);
                        }
                        t = t.BaseType;
                    }
                }
                if (haveClip) _done.Add(raw);
                Plugin.Log.LogInfo("[TrollReplacer] Untersuchung von '" + raw + "' fertig. Direkt umgestellte Prefabs: " + patched + (haveClip ? "" : " (Ersatz-Clip war noch nicht geladen - wird beim naechsten Spawn wiederholt)"));
            }
            catch (Exception ex) { Plugin.LogErrorOnce(ex); }
        }

        /// <summary>
        /// Reads the list's m_effectPrefabs array and each entry's m_prefab by reflection, and logs
        /// every prefab with its verdict. A prefab is replaced only if it has audio somewhere below
        /// it, sits in a voice field, is not excluded, and its own name matches a keyword, and also
        /// only when the clip is loaded and ReplaceTrollEffectPrefabs is true. It returns how many
        /// prefabs were newly patched.
        /// </summary>
        static int HandleList(string compName, string fieldName, object list, bool haveClip)
        {
            string fl = fieldName.ToLowerInvariant();
            bool isVoice = Plugin.AnyContains(fl, VoiceHints) && !Plugin.AnyContains(fl, SkipHints);

            FieldInfo pf = list.GetType().GetField("m_effectPrefabs", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            Array arr = pf != null ? pf.GetValue(list) as Array : null;
            if (arr == null || arr.Length == 0) return 0;

            int patched = 0;
            for (int i = 0; i < arr.Length; i++)
            {
                object cfg = arr.GetValue(i);
                if (cfg == null) continue;
                FieldInfo prefabField = cfg.GetType().GetField("m_prefab", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                GameObject pr = prefabField != null ? prefabField.GetValue(cfg) as GameObject : null;
                if (pr == null) continue;

                string pn = pr.name;
                string pl = pn.ToLowerInvariant();
                // Passing true also counts ZSFX and AudioSource components on inactive children.
                bool hasAudio = pr.GetComponentsInChildren<ZSFX>(true).Length > 0 || pr.GetComponentsInChildren<AudioSource>(true).Length > 0;

                string why;
                bool willReplace = false;
                if (!hasAudio) why = "kein Audio";
                else if (!isVoice) why = "keine Stimm-Liste, bleibt";
                else if (Plugin.IsExcluded(pl)) why = "ausgeschlossen (Schritt/Lauf), bleibt";
                else if (Plugin.MatchesKeywords(pl)) { why = "Name passt -> ersetzen"; willReplace = true; }
                else why = "Suchbegriff passt nicht, bleibt unangetastet";

                Plugin.Log.LogInfo("[TrollReplacer]    " + compName + "." + fieldName + ": '" + pn + "' -> " + why);

                if (willReplace && haveClip && Plugin.ReplaceEffectPrefabs.Value)
                {
                    if (PatchPrefab(pr)) patched++;
                }
            }
            return patched;
        }

        /// <summary>
        /// Stellt die AudioSource-Komponenten eines Prefabs direkt auf den
        /// Ersatz-Clip. Wird nur fuer Prefabs aufgerufen, deren NAME ein
        /// Suchbegriff enthaelt - also nur fuer echte Trollstimmen, nie fuer
        /// allgemeine Kampfeffekte.
        /// </summary>
        static bool PatchPrefab(GameObject pf)
        {
            // Every ZSFX array slot is overwritten without any name check, while an AudioSource is
            // changed only when it already has a clip other than the replacement. The ID is
            // recorded only after both loops, and the method returns true even when no clip was
            // changed. Because the prefab object itself is changed, copies instantiated from it
            // afterwards carry the replacement.
            int id = pf.GetInstanceID();
            if (_patchedPrefabs.Contains(id)) return false;
            AudioClip clip = Plugin.Replacement;
            if (clip == null) return false;

            int n = 0;
            ZSFX[] zs = pf.GetComponentsInChildren<ZSFX>(true);
            for (int i = 0; i < zs.Length; i++)
            {
                ZSFX z = zs[i];
                if (z == null || z.m_audioClips == null) continue;
                for (int k = 0; k < z.m_audioClips.Length; k++)
                {
                    z.m_audioClips[k] = clip;
                    n++;
                }
            }
            AudioSource[] srcs = pf.GetComponentsInChildren<AudioSource>(true);
            for (int i = 0; i < srcs.Length; i++)
            {
                AudioSource s = srcs[i];
                if (s == null) continue;
                AudioClip cur = s.clip;
                if (cur != null && !ReferenceEquals(cur, clip))
                {
                    s.clip = clip;
                    n++;
                }
            }
            _patchedPrefabs.Add(id);
            Plugin.Log.LogInfo("[TrollReplacer]       -> Prefab '" + pf.name + "' direkt umgestellt (" + n + " Clips).");
            return true;
        }
    }
}
