// Stand-in for the game's own types that the plug-in patches and reads (ZSFX, EffectList,
// Character): not the game, only the fields and methods that the plug-in and the example use.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Sound effect component: plays one of its clips at random through its AudioSource.</summary>
public class ZSFX : MonoBehaviour
{
    static readonly System.Random _random = new System.Random();

    public AudioClip[] m_audioClips = new AudioClip[0];
    AudioSource m_audioSource;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_audioSource = gameObject.GetComponent<AudioSource>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Play()
    {
        if (m_audioSource == null || m_audioClips.Length == 0) return;
        m_audioSource.clip = m_audioClips[_random.Next(m_audioClips.Length)];
        m_audioSource.Play();
    }
}

/// <summary>A list of effect prefabs that the game spawns together.</summary>
public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public class EffectData
    {
        public GameObject m_prefab;
    }
}

/// <summary>A creature, with the effect lists it spawns when it is hit, dies or jumps.</summary>
public class Character : MonoBehaviour
{
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public EffectList m_jumpEffects = new EffectList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
    }
}
