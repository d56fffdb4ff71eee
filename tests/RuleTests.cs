/*
 * Checks the rules that the jobs rest on. These are keyword matching on clip and object names, the
 * replacement of a clip set before the plug-in loaded, the fallback and warning for the
 * replacement file, and the once-only rules of the creature scan. Beyond that, WavLoader.Parse is
 * checked on every supported format, on awkward chunk layouts and on each kind of bad file, down
 * to the start of its error message.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;
using static TrollReplacer.Tests.Host;
using static TrollReplacer.Tests.Wav;

namespace TrollReplacer.Tests
{
    /// <summary>The rules that the jobs rest on: keywords, fallbacks, the scan and the decoder.</summary>
    public class RuleTests
    {
        /// <summary>
        /// Sets the clip through the patched setter and returns the name left on the source, so the
        /// result is Replaced when the rules chose to swap.
        /// </summary>
        static string Assign(AudioSource source, string clip)
        {
            source.clip = Clip(clip);
            return source.clip.name;
        }

        /// <summary>
        /// Gives the source's object a parent, so matching on the parent chain can be tested apart
        /// from the object's own name.
        /// </summary>
        static AudioSource Source(string name, string parent)
        {
            GameObject go = new GameObject(name);
            go.transform.parent = new GameObject(parent).transform;
            return go.AddComponent<AudioSource>();
        }

        [Fact]
        public void Keywords_MatchClipOrChainExcludeOnOwnNamesAndFollowTheSetting()
        {
            using Host host = new Host(null, null).Start();
            // The parent chain matches, and the parent's "run" does not exclude.
            Assert.Equal(Replaced, Assign(Source("Mouth", "Troll_Attacking_Run"), "roar"));
            Assert.Contains("(erkannt ueber Objekt-Name)", host.Log);
            // The clip name holds "troll_attacking" but also "step", so it is excluded on a plain
            // object.
            Assert.Equal("sfx_troll_attacking_step", Assign(Source("Mouth", "Root"), "sfx_troll_attacking_step"));
            // The parent matches, but the object's own name "Footstep" hits an exclude keyword, so
            // "roar" stays.
            Assert.Equal("roar", Assign(Source("Footstep", "Troll_Attacking"), "roar"));

            // A list of only blanks and commas matches nothing, so even the old troll clip stays.
            Plugin.MatchKeywords.Value = " ,  ";
            Assert.Equal("sfx_troll_attacking", Assign(Source("Troll", "Root"), "sfx_troll_attacking"));
            // Entries are trimmed and matched without case: "bear" matches the object "Bear", so
            // any clip on it is swapped.
            Plugin.MatchKeywords.Value = "Wolf, bear";
            Assert.Equal(Replaced, Assign(Source("Bear", "Root"), "sfx_wolf_howl"));
            Assert.Equal(Replaced, Assign(Source("Bear", "Root"), "sfx_growl"));
        }

        [Fact]
        public void Play_ReplacesClipAlreadyOnTheSource()
        {
            // The source holds its clip from before the plug-in loaded, as a prefab does.
            using Host host = new Host(null, null);
            AudioSource source = new GameObject("Troll").AddComponent<AudioSource>();
            source.clip = Clip("sfx_troll_attacking");
            // Start comes only after the clip is set, so the setter's patch never saw it; only the
            // patch on Play can swap it.
            host.Start();
            source.Play();
            Assert.Contains("[Lautsprecher] Troll: '" + Replaced + "'", host.Log);
        }

        [Fact]
        public void ReplacementSound_UnusableOrSilentFileFallsBackOrWarns()
        {
            // 60 zero bytes pass the size check but are no RIFF file, so the embedded sound is
            // used instead.
            using (Host host = new Host(null, new byte[60]).Start())
            {
                Assert.Contains("TROLL.wav' unbrauchbar (Kein gueltiges RIFF/WAVE-Format", host.Log);
                Assert.Contains("Audio geladen aus eingebettete Datei", host.Log);
            }
            // Eight zero bytes of 16-bit PCM are four silent samples: the file loads, but the
            // near-silence warning is logged.
            using (Host host = new Host(null, Riff(Fmt(1, 1, 16), Chunk("data", new byte[8]))).Start())
            {
                Assert.Contains("Audio geladen aus externe Datei", host.Log);
                Assert.Contains("ACHTUNG: Die Audiodatei ist praktisch stumm!", host.Log);
            }
        }

        [Fact]
        public void CreatureScan_RunsOncePerCreatureAndRewritesASharedPrefabOnce()
        {
            using Host host = new Host("[General]\nMatchKeywords = troll\n[Internal]\nConfigVersion = 2", null).Start();
            GameObject shared = SoundPrefab("sfx_troll_death");
            foreach (string name in new string[] { "Troll(Clone)", "Troll(Clone)", "TrollBoss(Clone)" })
            {
                GameObject creature = new GameObject(name);
                creature.SetActive(false);
                creature.AddComponent<Character>().m_deathEffects.m_effectPrefabs = Effects(shared);
                creature.SetActive(true);
            }
            // Two clones named "Troll(Clone)" give one scan, and the quote after Troll keeps the
            // TrollBoss line out of this count.
            Assert.Equal(1, host.Count("Passendes Wesen gefunden: 'Troll'"));
            Assert.Contains("Untersuchung von 'Troll' fertig. Direkt umgestellte Prefabs: 1", host.Log);
            // TrollBoss also matches, but the shared prefab was already rewritten by the first
            // scan, so it counts 0.
            Assert.Contains("Untersuchung von 'TrollBoss' fertig. Direkt umgestellte Prefabs: 0", host.Log);
        }

        /// <summary>
        /// Every row encodes the same two samples, +0.5 and -0.5, in its own format, so one set of
        /// assertions covers all of them.
        /// </summary>
        [Theory]
        [InlineData(1, 8, new byte[] { 0xC0, 0x40 })]
        [InlineData(1, 16, new byte[] { 0x00, 0x40, 0x00, 0xC0 })]
        [InlineData(1, 24, new byte[] { 0, 0, 0x40, 0, 0, 0xC0 })]
        [InlineData(1, 32, new byte[] { 0, 0, 0, 0x40, 0, 0, 0, 0xC0 })]
        [InlineData(3, 32, new byte[] { 0, 0, 0, 0x3F, 0, 0, 0, 0xBF })]
        [InlineData(3, 64, new byte[] { 0, 0, 0, 0, 0, 0, 0xE0, 0x3F, 0, 0, 0, 0, 0, 0, 0xE0, 0xBF })]
        [InlineData(0xFFFE, 16, new byte[] { 0x00, 0x40, 0x00, 0xC0 })]
        public void Parse_DecodesEachFormat(int format, int bits, byte[] data)
        {
            WavLoader.WavData wav = WavLoader.Parse(Riff(Fmt(format, 1, bits), Chunk("data", data)));
            Assert.Equal(new float[] { 0.5f, -0.5f }, wav.Samples);
            Assert.Equal(0.5f, wav.Peak);
            Assert.Equal(bits, wav.SourceBits);
        }

        [Fact]
        public void Parse_SkipsAPaddedOddChunkAndCutsDataThatRunsPastTheEnd()
        {
            // The 3-byte LIST chunk is padded to an even length, and the parser has to skip that
            // pad byte to find fmt. The data chunk claims 100 bytes but holds 4, and only the 2
            // samples present are decoded.
            byte[] file = Riff(Chunk("LIST", new byte[3]), Fmt(1, 1, 16), Chunk("data", new byte[] { 0x00, 0x40, 0x00, 0xC0 }, 100));
            Assert.Equal(new float[] { 0.5f, -0.5f }, WavLoader.Parse(file).Samples);
        }

        /// <summary>
        /// The junk filler keeps each file above the 44-byte minimum so that the intended check is
        /// reached. Riff(data) alone would be 12 + 10 = 22 bytes and would fail as too small.
        /// </summary>
        public static IEnumerable<object[]> BadFiles()
        {
            byte[] data = Chunk("data", new byte[] { 0x00, 0x40 });
            byte[] filler = Chunk("junk", new byte[30]);
            yield return new object[] { new byte[43], "Datei ist zu klein, um eine WAV zu sein." };
            yield return new object[] { new byte[44], "Kein gueltiges RIFF/WAVE-Format" };
            yield return new object[] { Riff(data, filler), "Kein fmt-Chunk gefunden." };
            yield return new object[] { Riff(Chunk("fmt ", new byte[14]), data, filler), "fmt-Chunk ist beschaedigt." };
            yield return new object[] { Riff(Fmt(1, 1, 16), filler), "Kein Audio-Datenblock (data-Chunk) gefunden." };
            yield return new object[] { Riff(Fmt(1, 0, 16), data), "Ungueltige Kanalzahl: 0" };
            yield return new object[] { Riff(Fmt(1, 1, 16, 999), data), "Ungueltige Samplerate: 999" };
            yield return new object[] { Riff(Fmt(2, 1, 16), data), "Nicht unterstuetztes WAV-Format (Tag 2)" };
            yield return new object[] { Riff(Fmt(1, 1, 12), data), "Nicht unterstuetzte Bittiefe: 12" };
            yield return new object[] { Riff(Fmt(3, 1, 16), data), "Nicht unterstuetzte Float-Bittiefe: 16" };
            // One stereo 16-bit frame needs 4 bytes, so 2 bytes hold no whole frame.
            yield return new object[] { Riff(Fmt(1, 2, 16), data), "Audio enthaelt keine Samples." };
            yield return new object[] { Riff(Fmt(1, 1, 8), Chunk("data", new byte[50000001])), "Audio ist unrealistisch lang." };
        }

        /// <summary>
        /// DisableDiscoveryEnumeration makes xUnit run all rows as one test case, so the 50 MB
        /// array is not built during discovery.
        /// </summary>
        [Theory]
        [MemberData(nameof(BadFiles), DisableDiscoveryEnumeration = true)]
        public void Parse_RejectsBadFilesWithItsMessage(byte[] file, string message)
        {
            // Assert.Throws passes only for exactly System.Exception, and StartsWith allows
            // details after the message, such as the rest of the RIFF/WAVE message.
            Assert.StartsWith(message, Assert.Throws<System.Exception>(() => WavLoader.Parse(file)).Message);
        }
    }
}
