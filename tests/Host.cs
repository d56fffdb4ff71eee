using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;

// The plug-in's state is static and its patches hold for the whole process, so tests run one by one.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrollReplacer.Tests
{
    /// <summary>
    /// Does the host's part for one test, as in a fresh game process: a new game folder with the
    /// test's config file, the test's WAV beside the plug-in's DLL, the console caught, and on
    /// Start the plug-in added as BepInEx adds it.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        static readonly string WavPath = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "TROLL.wav");
        readonly TextWriter _console = Console.Out;
        readonly StringWriter _output = new StringWriter();

        /// <summary>The name of the replacement clip that the plug-in creates.</summary>
        public const string Replaced = "custom_replacement_clip";

        public readonly string ConfigPath;

        public Host(string config, byte[] wav)
        {
            new Harmony(Plugin.PluginGuid).UnpatchAll(Plugin.PluginGuid);
            foreach (Type type in new Type[] { typeof(Plugin), typeof(TrollScanner) })
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (field.IsLiteral) continue;
                    object value = field.GetValue(null);
                    if (value is HashSet<string>) ((HashSet<string>)value).Clear();
                    else if (value is HashSet<int>) ((HashSet<int>)value).Clear();
                    else if (!field.IsInitOnly) field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
                }
            }
            Environment.CurrentDirectory = Directory.CreateTempSubdirectory().FullName;
            ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config", Plugin.PluginGuid + ".cfg");
            if (config != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
                File.WriteAllText(ConfigPath, config);
            }
            File.Delete(WavPath);
            if (wav != null) File.WriteAllBytes(WavPath, wav);
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            Console.SetOut(_output);
        }

        public string Log { get { return _output.ToString(); } }

        public Host Start()
        {
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            return this;
        }

        public int Count(string text)
        {
            return Log.Split(text).Length - 1;
        }

        public void Dispose()
        {
            Console.SetOut(_console);
            File.Delete(WavPath);
        }

        public static AudioClip Clip(string name)
        {
            return AudioClip.Create(name, 100, 1, 1000, false);
        }

        /// <summary>An inactive prefab with an AudioSource and a ZSFX that holds one clip of its name.</summary>
        public static GameObject SoundPrefab(string name)
        {
            GameObject prefab = new GameObject(name);
            prefab.SetActive(false);
            prefab.AddComponent<AudioSource>();
            prefab.AddComponent<ZSFX>().m_audioClips = new AudioClip[] { Clip(name) };
            return prefab;
        }

        public static EffectList.EffectData[] Effects(params GameObject[] prefabs)
        {
            return prefabs.Select(p => new EffectList.EffectData { m_prefab = p }).ToArray();
        }
    }

    /// <summary>Builds WAV files chunk by chunk.</summary>
    internal static class Wav
    {
        public static byte[] Chunk(string id, byte[] body, int declaredSize = -1)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write(id.ToCharArray());
            w.Write(declaredSize < 0 ? body.Length : declaredSize);
            w.Write(body);
            if (body.Length % 2 == 1) w.Write((byte)0);
            return ms.ToArray();
        }

        public static byte[] Riff(params byte[][] chunks)
        {
            MemoryStream ms = new MemoryStream();
            ms.Write("WAVE"u8);
            foreach (byte[] c in chunks) ms.Write(c);
            return Chunk("RIFF", ms.ToArray());
        }

        /// <summary>A fmt chunk; tag 0xFFFE (WAVE_FORMAT_EXTENSIBLE) gets PCM as its subformat.</summary>
        public static byte[] Fmt(int format, int channels, int bits, int rate = 8000)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write((short)format);
            w.Write((short)channels);
            w.Write(rate);
            w.Write(rate * channels * bits / 8);
            w.Write((short)(channels * bits / 8));
            w.Write((short)bits);
            if (format == 0xFFFE)
            {
                w.Write((short)22);
                w.Write((short)bits);
                w.Write(0);
                w.Write((short)1);
                w.Write(new byte[14]);
            }
            return Chunk("fmt ", ms.ToArray());
        }

        public static byte[] Float32(params float[] samples)
        {
            return samples.SelectMany(BitConverter.GetBytes).ToArray();
        }
    }
}
