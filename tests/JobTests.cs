using System.IO;
using UnityEngine;
using Xunit;
using static TrollReplacer.Tests.Host;
using static TrollReplacer.Tests.Wav;

namespace TrollReplacer.Tests
{
    /// <summary>One test for each job of the plug-in, run through the host's stand-ins.</summary>
    public class JobTests
    {
        /// <summary>
        /// With neither a config file nor a WAV, the log still reports a ready 1.00 s replacement,
        /// and every default in the list is bound and written out.
        /// </summary>
        [Fact]
        public void Start_BindsConfigAppliesAllPatchesAndLoads()
        {
            using Host host = new Host(null, null).Start();
            Assert.Contains("Patches angewendet: 7 von 7", host.Log);
            Assert.Contains("BEREIT - Ersatz-Sound aktiv (1.00 s).", host.Log);
            string config = File.ReadAllText(host.ConfigPath);
            foreach (string line in new string[] { "MatchKeywords = troll_attacking", "ExcludeKeywords = step,walk,foot,run,jump,swim", "ReplacementFileName = TROLL.wav", "VolumeBoost = 3", "ReplaceTrollEffectPrefabs = True", "LogUniqueSounds = True", "LogAllClipNames = False", "ConfigVersion = 2" })
                Assert.Contains(line, config);
        }

        /// <summary>
        /// Three cases. The bare old value "troll" with no ConfigVersion is raised to
        /// "troll_attacking". A custom list "troll,wolf" is kept. "troll" with ConfigVersion = 2
        /// already present is kept. Every case ends with ConfigVersion = 2 in the file.
        /// </summary>
        [Theory]
        [InlineData("[General]\nMatchKeywords = troll", "troll_attacking")]
        [InlineData("[General]\nMatchKeywords = troll,wolf", "troll,wolf")]
        [InlineData("[General]\nMatchKeywords = troll\n[Internal]\nConfigVersion = 2", "troll")]
        public void ConfigMigration_RaisesOnlyTheOldDefaultOnce(string config, string expected)
        {
            using Host host = new Host(config, null).Start();
            Assert.Equal(expected, Plugin.MatchKeywords.Value);
            string written = File.ReadAllText(host.ConfigPath);
            // The \r is stripped so the check works with either line ending, and the trailing \n
            // keeps "troll" from passing as the start of "troll_attacking".
            Assert.Contains("MatchKeywords = " + expected + "\n", written.Replace("\r", ""));
            Assert.Contains("ConfigVersion = 2", written);
        }

        [Fact]
        public void ReplacementSound_FileBesideDllIsMixedToMono()
        {
            // Left 0.25 and right 0.75 mix to 0.5.
            byte[] wav = Riff(Fmt(3, 2, 32, 22050), Chunk("data", Float32(0.25f, 0.75f, 0.25f, 0.75f)));
            using Host host = new Host("[General]\nVolumeBoost = 1", wav).Start();
            // Format 3 is float and the file is stereo: four floats make two frames, each (0.25 +
            // 0.75) / 2 = 0.5. With VolumeBoost 1 the peak stays at 0.50.
            Assert.Contains("TROLL.wav: 2 Samples, 22050 Hz, Original 2 Kanal/32-bit, Spitzenpegel nach Boost 0.50", host.Log);
            // At a peak of 0.5 the near-silence warning must not appear.
            Assert.DoesNotContain("praktisch stumm", host.Log);
            Assert.Contains("BEREIT", host.Log);
        }

        [Fact]
        public void VolumeBoost_ClampsAndCountsClippedSamples()
        {
            byte[] wav = Riff(Fmt(3, 1, 32), Chunk("data", Float32(0.2f, 0.5f, -0.5f)));
            using Host host = new Host(null, wav).Start();
            // No config, so the default boost of 3 applies. 0.2 becomes 0.6 and stays; 0.5 becomes
            // 1.5 and -0.5 becomes -1.5, and both are cut to the limit. So 2 of 3 samples are
            // clipped and the peak is 1.00.
            Assert.Contains("Lautstaerke-Boost x3.0 angewendet - 2 von 3 Samples wurden dabei gekappt", host.Log);
            Assert.Contains("Spitzenpegel nach Boost 1.00", host.Log);
        }

        [Fact]
        public void AudioSource_MatchingClipIsSwappedOnEachCall()
        {
            using Host host = new Host(null, null).Start();
            AudioSource source = new GameObject("Troll").AddComponent<AudioSource>();
            source.clip = Clip("sfx_troll_attacking");
            // The clip setter swaps a matching clip at once, so the replacement is on the source
            // before anything plays.
            Assert.Equal(Replaced, source.clip.name);
            source.PlayOneShot(Clip("sfx_troll_attacking"));
            source.PlayOneShot(Clip("SFX_Troll_Attacking"), 0.5f);
            source.Play();
            // Both PlayOneShot overloads and Play each sound the replacement, which makes three
            // speaker lines.
            Assert.Equal(3, host.Count("[Lautsprecher] Troll: '" + Replaced + "'"));
            // Matching ignores case: the mixed-case clip is still a hit, and it is logged under
            // its own spelling.
            Assert.Contains("TREFFER #3: clip='SFX_Troll_Attacking' objekt='Troll' (erkannt ueber Clip-Name) -> ersetzt", host.Log);

            // "sfx_troll_idle" lacks the default keyword "troll_attacking", so it plays unchanged.
            source.PlayOneShot(Clip("sfx_troll_idle"));
            Assert.Contains("[Lautsprecher] Troll: 'sfx_troll_idle'", host.Log);
        }

        [Fact]
        public void Zsfx_MatchingEntriesAreSwappedAtAwakeAndPlay()
        {
            using Host host = new Host(null, null).Start();
            GameObject go = new GameObject("Effect");
            go.SetActive(false);
            go.AddComponent<AudioSource>();
            ZSFX sfx = go.AddComponent<ZSFX>();
            sfx.m_audioClips = new AudioClip[] { Clip("sfx_troll_attacking"), Clip("sfx_troll_idle") };
            // The stub runs ZSFX.Awake here, and the array is checked entry by entry: the match is
            // replaced and the idle clip stays.
            go.SetActive(true);
            Assert.Equal(Replaced, sfx.m_audioClips[0].name);
            Assert.Equal("sfx_troll_idle", sfx.m_audioClips[1].name);

            // A fresh array set after Awake is only caught by the patch on Play, which rewrites it
            // before a clip is chosen.
            sfx.m_audioClips = new AudioClip[] { Clip("sfx_troll_attacking") };
            sfx.Play();
            Assert.Equal(Replaced, sfx.m_audioClips[0].name);
            Assert.Contains("[Lautsprecher] Effect: '" + Replaced + "'", host.Log);
        }

        /// <summary>
        /// ConfigVersion = 2 keeps "troll" from being raised to the new default, so "sfx_troll_hit"
        /// and "sfx_blood_hit" test the keyword itself.
        /// </summary>
        [Fact]
        public void CreatureScan_LogsEachPrefabsReasonAndRewritesVoices()
        {
            using Host host = new Host("[General]\nMatchKeywords = troll\n[Internal]\nConfigVersion = 2", null).Start();
            GameObject troll = new GameObject("Troll(Clone)");
            troll.SetActive(false);
            Character character = troll.AddComponent<Character>();
            GameObject hit = SoundPrefab("sfx_troll_hit");
            GameObject blood = SoundPrefab("sfx_blood_hit");
            character.m_hitEffects.m_effectPrefabs = Effects(new GameObject("vfx_troll_hit"), hit, SoundPrefab("sfx_troll_step"), blood);
            character.m_jumpEffects.m_effectPrefabs = Effects(SoundPrefab("sfx_troll_jump"));
            troll.SetActive(true);

            // The creature is logged without its "(Clone)" suffix.
            Assert.Contains("Passendes Wesen gefunden: 'Troll'", host.Log);
            // Each prefab gets its own verdict. The vfx object has no sound, the step sound is
            // excluded, blood lacks "troll", and jump effects are not a voice list. That leaves
            // one rewrite.
            Assert.Contains("Character.m_hitEffects: 'vfx_troll_hit' -> kein Audio", host.Log);
            Assert.Contains("Character.m_hitEffects: 'sfx_troll_hit' -> Name passt -> ersetzen", host.Log);
            Assert.Contains("Character.m_hitEffects: 'sfx_troll_step' -> ausgeschlossen (Schritt/Lauf), bleibt", host.Log);
            Assert.Contains("Character.m_hitEffects: 'sfx_blood_hit' -> Suchbegriff passt nicht, bleibt unangetastet", host.Log);
            Assert.Contains("Character.m_jumpEffects: 'sfx_troll_jump' -> keine Stimm-Liste, bleibt", host.Log);
            Assert.Contains("Untersuchung von 'Troll' fertig. Direkt umgestellte Prefabs: 1", host.Log);
            Assert.Equal(Replaced, hit.GetComponent<ZSFX>().m_audioClips[0].name);
            Assert.Equal("sfx_blood_hit", blood.GetComponent<ZSFX>().m_audioClips[0].name);
        }

        [Fact]
        public void Diagnostics_LogUniqueSoundsAndCapTheLogs()
        {
            using Host host = new Host("[Debug]\nLogAllClipNames = true", null).Start();
            AudioSource source = new GameObject("Wolf").AddComponent<AudioSource>();
            // 401 distinct names plus a repeat of the first make 402 calls. Each call logs one
            // play line, but "Sound gesehen" is logged once per name and stops after 400, with a
            // single note that the limit was reached.
            for (int i = 0; i < 401; i++) source.PlayOneShot(Clip("sfx_wolf_" + i), 1f);
            source.PlayOneShot(Clip("sfx_wolf_0"), 1f);
            Assert.Equal(1, host.Count("Sound gesehen: clip='sfx_wolf_0' "));
            Assert.Equal(400, host.Count("Sound gesehen:"));
            Assert.Equal(1, host.Count("(Limit von 400 verschiedenen Sounds im Log erreicht.)"));
            Assert.Equal(402, host.Count("Abspielen:"));

            // Hit lines stop after 40, while all 41 calls still sound the replacement.
            for (int i = 0; i < 41; i++) source.PlayOneShot(Clip("sfx_troll_attacking"), 1f);
            Assert.Equal(40, host.Count("TREFFER #"));
            Assert.Equal(41, host.Count("[Lautsprecher] Wolf: '" + Replaced + "'"));

            // An object without a name makes the lookup fail inside the patch.
            AudioSource nameless = new GameObject(null).AddComponent<AudioSource>();
            // Six failing calls log the internal error five times, and every call still sounds the
            // original clip. The null name prints as empty after the speaker tag.
            for (int i = 0; i < 6; i++) nameless.PlayOneShot(Clip("sfx_wolf_howl"), 1f);
            Assert.Equal(5, host.Count("Interner Fehler (Spiel laeuft weiter)"));
            Assert.Equal(6, host.Count("[Lautsprecher] : 'sfx_wolf_howl'"));
        }
    }
}
