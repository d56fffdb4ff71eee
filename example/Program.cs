// The host's part, on the stand-ins in stubs/: loads the plug-in as BepInEx does, then makes the
// game's sounds that the command line names.
using System;
using System.Linq;
using TrollReplacer;
using UnityEngine;

internal static class Program
{
    static int Main(string[] args)
    {
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        foreach (string arg in args)
        {
            int at = arg.IndexOf('@');
            if (arg.StartsWith("oneshot:") && at > 8)
            {
                GameObject go = new GameObject(arg.Substring(at + 1));
                go.AddComponent<AudioSource>().PlayOneShot(Silence(arg.Substring(8, at - 8)));
            }
            else if (arg.StartsWith("spawn:") && arg.Length > 6) Spawn(arg.Substring(6));
            else if (at > 0 && !arg.Contains(':')) PlayEffect(arg.Substring(at + 1), new AudioClip[] { Silence(arg.Substring(0, at)) });
            else
            {
                Console.Error.WriteLine("Aufruf: Example [CLIP@OBJEKT | oneshot:CLIP@OBJEKT | spawn:NAME] ...");
                return 2;
            }
        }
        return 0;
    }

    /// <summary>An effect spawns: its ZSFX wakes with the clips already filled in, then plays.</summary>
    static void PlayEffect(string objectName, AudioClip[] clips)
    {
        GameObject go = new GameObject(objectName);
        go.SetActive(false);
        go.AddComponent<AudioSource>();
        ZSFX sfx = go.AddComponent<ZSFX>();
        sfx.m_audioClips = clips;
        go.SetActive(true);
        sfx.Play();
    }

    /// <summary>
    /// A creature spawns with its hit, death and jump effects; then it is hit, dies and jumps, so
    /// each sound prefab is spawned with the clips it holds now.
    /// </summary>
    static void Spawn(string name)
    {
        string lower = name.ToLowerInvariant();
        GameObject creature = new GameObject(name + "(Clone)");
        creature.SetActive(false);
        Character character = creature.AddComponent<Character>();
        GameObject vfx = new GameObject("vfx_" + lower + "_hit");
        vfx.SetActive(false);
        GameObject[] sounds = new GameObject[] { Prefab("sfx_" + lower + "_hit"), Prefab("sfx_" + lower + "_death"), Prefab("sfx_" + lower + "_jump") };
        character.m_hitEffects.m_effectPrefabs = Effects(vfx, sounds[0]);
        character.m_deathEffects.m_effectPrefabs = Effects(sounds[1]);
        character.m_jumpEffects.m_effectPrefabs = Effects(sounds[2]);
        creature.SetActive(true);
        foreach (GameObject prefab in sounds)
            PlayEffect(prefab.name + "(Clone)", (AudioClip[])prefab.GetComponent<ZSFX>().m_audioClips.Clone());
    }

    static GameObject Prefab(string name)
    {
        GameObject prefab = new GameObject(name);
        prefab.SetActive(false);
        prefab.AddComponent<AudioSource>();
        prefab.AddComponent<ZSFX>().m_audioClips = new AudioClip[] { Silence(name) };
        return prefab;
    }

    static EffectList.EffectData[] Effects(params GameObject[] prefabs)
    {
        return prefabs.Select(p => new EffectList.EffectData { m_prefab = p }).ToArray();
    }

    /// <summary>A second of silence under the given clip name.</summary>
    static AudioClip Silence(string name)
    {
        return AudioClip.Create(name, 44100, 1, 44100, false);
    }
}
