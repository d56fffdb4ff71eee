// Stand-in for the Unity engine: not the engine, only the members of UnityEngine that the plug-in,
// the game stand-in and the example call. AudioSource is the speaker: it prints what sounds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public class Object
    {
        static int _nextId;
        readonly int _id = ++_nextId;

        public virtual string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            return _id;
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        internal bool _awoken;

        public GameObject gameObject { get { return _gameObject; } }
        public Transform transform { get { return _gameObject.transform; } }
        public override string name { get { return _gameObject.name; } set { _gameObject.name = value; } }
    }

    public class Transform : Component
    {
        Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();

        public Transform parent
        {
            get { return _parent; }
            set
            {
                if (_parent != null) _parent._children.Remove(this);
                _parent = value;
                if (value != null) value._children.Add(this);
            }
        }

        public Transform root { get { return _parent == null ? this : _parent.root; } }
    }

    public class GameObject : Object
    {
        readonly List<Component> _components = new List<Component>();
        bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform { get { return (Transform)_components[0]; } }

        /// <summary>
        /// Adds the component and runs its Awake at once on an active object; on an inactive one
        /// Awake waits until SetActive(true).
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            c._gameObject = this;
            _components.Add(c);
            // Only this object's own flag is checked, so a component added under an inactive
            // parent wakes at once here, where Unity waits until the object is active in the
            // hierarchy.
            if (_active) Awake(c);
            return c;
        }

        public void SetActive(bool value)
        {
            _active = value;
            // Only this object's own components wake, not those of its children, and nothing like
            // OnEnable runs; Unity wakes the whole active hierarchy below as well.
            if (value) foreach (Component c in _components.ToArray()) Awake(c);
        }

        public T GetComponent<T>()
        {
            return _components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponents<T>()
        {
            return _components.OfType<T>().ToArray();
        }

        /// <summary>The components of this object and all its descendants.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(includeInactive, found);
            return found.ToArray();
        }

        void Collect<T>(bool includeInactive, List<T> found)
        {
            if (!includeInactive && !_active) return;
            found.AddRange(_components.OfType<T>());
            foreach (Transform child in transform._children) child.gameObject.Collect(includeInactive, found);
        }

        /// <summary>Runs the component's own Awake, public or private, once in its life.</summary>
        static void Awake(Component c)
        {
            if (c._awoken) return;
            c._awoken = true;
            for (Type t = c.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    m.Invoke(c, null);
                    return;
                }
            }
        }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>Runs the routine to its end at once; each yield stands for one frame.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            while (routine.MoveNext())
            {
            }
        }
    }

    public class AudioClip : Object
    {
        float[] _data;
        int _channels;
        int _frequency;

        public float length { get { return _data.Length / _channels / (float)_frequency; } }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, _data = new float[lengthSamples * channels], _channels = channels, _frequency = frequency };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            int offset = offsetSamples * _channels;
            Array.Copy(data, 0, _data, offset, Math.Min(data.Length, _data.Length - offset));
            return true;
        }
    }

    public class AudioSource : Component
    {
        AudioClip _clip;

        public AudioClip clip
        {
            get { return _clip; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _clip = value; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Play()
        {
            Sound(_clip);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayOneShot(AudioClip clip)
        {
            PlayOneShot(clip, 1f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            Sound(clip);
        }

        void Sound(AudioClip sounding)
        {
            if (sounding == null) return;
            Console.WriteLine("[Lautsprecher] " + name + ": '" + sounding.name + "' (" + sounding.length.ToString("0.00", CultureInfo.InvariantCulture) + " s)");
        }
    }
}
