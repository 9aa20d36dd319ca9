// Stand-in for the Unity engine, which does not run here: only the members that the plugin, the
// example host and the tests call. Engine.RunFrame is the stand-in's own way to run one frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        /// <summary>
        /// A GameObject leaves the scene with its components; a component's OnDestroy is called.
        /// </summary>
        public static void Destroy(Object obj)
        {
            // Destroy takes effect at once here, while Unity defers destruction until after the
            // current frame's Update loop.
            if (obj is GameObject gameObject)
            {
                GameObject.Live.Remove(gameObject);
                foreach (Component component in gameObject.Components.ToArray())
                    Destroy(component);
                return;
            }
            var removed = (Component)obj;
            Engine.Call(removed, "OnDestroy");
            removed.gameObject.Components.Remove(removed);
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Live.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        /// <summary>
        /// Only the flag changes, with no OnEnable or OnDisable call as Unity would make.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }

        public static GameObject Find(string name)
        {
            return Live.FirstOrDefault(g => g.activeSelf && g.name == name);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            Components.Add(component);
            Engine.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return Components.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// Searches this object, then its children depth first; inactive ones only when asked.
        /// </summary>
        public T GetComponentInChildren<T>(bool includeInactive) where T : Component
        {
            if (!activeSelf && !includeInactive) return null;
            return GetComponent<T>() ?? transform.Children
                .Select(child => child.gameObject.GetComponentInChildren<T>(includeInactive))
                .FirstOrDefault(found => found != null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        /// <summary>
        /// The transform is only added to the new parent's children and is never detached from an
        /// earlier parent, unlike Unity, which moves it.
        /// </summary>
        public void SetParent(Transform parent) { parent.Children.Add(this); }
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> Coroutines = new List<Coroutine>();

        /// <summary>
        /// Runs the routine to its first yield now; Engine.RunFrame steps it from then on.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            if (coroutine.Step()) Coroutines.Add(coroutine);
            return coroutine;
        }
    }

    public sealed class Coroutine
    {
        private readonly Stack<IEnumerator> _routines = new Stack<IEnumerator>();
        private AsyncOperation _waitingFor;

        internal Coroutine(IEnumerator routine) { _routines.Push(routine); }

        /// <summary>
        /// Runs to the next yield that waits for a frame. A yielded IEnumerator runs nested.
        /// Returns false once the routine has ended.
        /// </summary>
        internal bool Step()
        {
            if (_waitingFor != null && !_waitingFor.isDone) return true;
            while (_routines.Count > 0)
            {
                IEnumerator top = _routines.Peek();
                if (!top.MoveNext())
                {
                    _routines.Pop();
                    continue;
                }
                if (top.Current is IEnumerator nested)
                {
                    _routines.Push(nested);
                    continue;
                }
                _waitingFor = top.Current as AsyncOperation;
                return true;
            }
            return false;
        }
    }

    public static class Engine
    {
        /// <summary>
        /// One frame: FixedUpdate, then Update, on each live MonoBehaviour, then one step of each
        /// running coroutine. The methods are found by name, as Unity does.
        /// </summary>
        public static void RunFrame()
        {
            // FixedUpdate runs exactly once per frame here, while Unity runs it on the physics
            // timestep, zero or more times a frame.
            foreach (string message in new[] { "FixedUpdate", "Update" })
                foreach (MonoBehaviour behaviour in LiveBehaviours())
                    Call(behaviour, message);
            foreach (MonoBehaviour behaviour in LiveBehaviours())
                behaviour.Coroutines.RemoveAll(coroutine => !coroutine.Step());
        }

        private static List<MonoBehaviour> LiveBehaviours()
        {
            return GameObject.Live.Where(g => g.activeSelf)
                .SelectMany(g => g.Components.OfType<MonoBehaviour>()).ToList();
        }

        internal static void Call(Component component, string message)
        {
            if (component.gameObject.Components.Contains(component))
                component.GetType()
                    .GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.Invoke(component, null);
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool isPlaying { get; private set; }

        public void Play() { isPlaying = true; }
        public void Stop() { isPlaying = false; }
    }

    public sealed class AudioClip : Object
    {
    }

    public enum AudioType
    {
        MPEG
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }
    }

    public static class Random
    {
        private static readonly System.Random Source = new System.Random();

        public static float value => (float)Source.NextDouble();
    }
}

namespace UnityEngine.Networking
{
    public sealed class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            DataProcessingError
        }

        private readonly string _uri;
        internal AudioClip Clip;

        internal UnityWebRequest(string uri) { _uri = uri; }

        public Result result { get; private set; }
        public string error { get; private set; }

        /// <summary>
        /// Reads the file that the file URI names. It holds MPEG audio when it starts with an ID3
        /// tag or an MPEG frame sync (eleven set bits).
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            try
            {
                byte[] data = File.ReadAllBytes(new Uri(_uri).LocalPath);
                bool id3 = data.Length >= 3 && data[0] == 'I' && data[1] == 'D' && data[2] == '3';
                bool frameSync = data.Length >= 2 && data[0] == 0xFF && (data[1] & 0xE0) == 0xE0;
                result = id3 || frameSync ? Result.Success : Result.DataProcessingError;
                if (result == Result.Success)
                    Clip = new AudioClip();
                else
                    error = "No MPEG audio in " + _uri;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                result = Result.ConnectionError;
                error = e.Message;
            }
            // The operation comes back already done, so a coroutine waiting on it continues on its
            // next step, while Unity completes the request over later frames.
            return new UnityWebRequestAsyncOperation { isDone = true };
        }

        /// <summary>
        /// An empty body here, while Unity's Dispose releases the request's native resources.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
        {
            return new UnityWebRequest(uri);
        }
    }

    public static class DownloadHandlerAudioClip
    {
        public static AudioClip GetContent(UnityWebRequest www)
        {
            return www.Clip;
        }
    }
}
