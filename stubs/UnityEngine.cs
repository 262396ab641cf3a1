/*
 * Stand-in for the Unity engine: only the members the plugin calls, and what a host needs to run
 * them. Frame is the host's frame step; there is no audio output, an AudioSource only keeps what
 * it played.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Audio;

#pragma warning disable CS0660, CS0661
namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;

        public string name { get; set; }

        // The engine's null rule: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) =>
            ReferenceEquals(a is null || a.destroyed ? null : a, b is null || b.destroyed ? null : b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed)
                return;
            // The object is destroyed and OnDestroy runs within this call. Unity instead delays
            // the actual destruction until after the current Update loop.
            obj.destroyed = true;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed() { }
    }

    /// <summary>
    /// Destroying a GameObject in this stub leaves its components and their coroutines in place.
    /// Unity destroys every component along with the GameObject.
    /// </summary>
    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name) { this.name = name; }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            // Only Awake is sent here. Unity also sends OnEnable on adding, and Start before the
            // first Update, and this stub never calls either of them.
            if (component is MonoBehaviour behaviour)
                behaviour.Invoke("Awake");
            return component;
        }

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();

        internal void Remove(Component component) => components.Remove(component);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        internal override void OnDestroyed() => gameObject.Remove(this);
    }

    public class MonoBehaviour : Component
    {
        private static readonly List<(MonoBehaviour owner, Stack<IEnumerator> stack)> coroutines =
            new List<(MonoBehaviour, Stack<IEnumerator>)>();

        public void StartCoroutine(IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            if (Resume(stack))
                coroutines.Add((this, stack));
        }

        /// <summary>
        /// The host's frame step: advances Time.time and resumes every waiting coroutine. Returns
        /// whether any coroutine still waits.
        /// </summary>
        public static bool Frame(float deltaTime)
        {
            Time.time += deltaTime;
            foreach (var coroutine in coroutines.ToArray())
            {
                if (coroutines.Contains(coroutine) && !Resume(coroutine.stack))
                    coroutines.Remove(coroutine);
            }
            return coroutines.Count > 0;
        }

        // A yielded IEnumerator runs to its end before its parent goes on; anything else waits
        // for the next frame. Returns false once the coroutine has ended.
        private static bool Resume(Stack<IEnumerator> stack)
        {
            while (stack.Count > 0)
            {
                if (!stack.Peek().MoveNext())
                    stack.Pop();
                else if (stack.Peek().Current is IEnumerator nested)
                    stack.Push(nested);
                else
                    return true;
            }
            return false;
        }

        internal void Invoke(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, null);

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            coroutines.RemoveAll(coroutine => ReferenceEquals(coroutine.owner, this));
            Invoke("OnDestroy");
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random();

        public static int Range(int minInclusive, int maxExclusive) =>
            random.Next(minInclusive, maxExclusive);
    }

    public class AudioClip : Object
    {
        private AudioClip() { }

        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = (float)lengthSamples / frequency };
    }

    public enum AudioType { OGGVORBIS }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioSource : Component
    {
        public bool playOnAwake = true;
        public bool loop;
        public float spatialBlend;
        public float volume = 1;
        public float pitch = 1;
        public int priority = 128;
        public float dopplerLevel = 1;
        public AudioRolloffMode rolloffMode;
        public float minDistance = 1;
        public float maxDistance = 500;
        public float spread;
        public AudioMixerGroup outputAudioMixerGroup;

        private float playingUntil = float.NegativeInfinity;

        /// <summary>What PlayOneShot played, in order, for the host to read back.</summary>
        public List<AudioClip> playedClips { get; } = new List<AudioClip>();

        public bool isPlaying => Time.time < playingUntil;

        public void PlayOneShot(AudioClip clip)
        {
            playedClips.Add(clip);
            playingUntil = Math.Max(playingUntil, Time.time + clip.length);
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
