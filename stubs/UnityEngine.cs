// Stand-in for the Unity engine, which does not run here: only the members NesEmu (src/ and example/)
// uses, plus Player, a small player loop in place of Unity's own. It draws and plays nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class GameObject
    {
        internal readonly List<Component> components = new List<Component>();
        public bool activeSelf { get; private set; }

        public GameObject(string name, bool active = true)
        {
            this.activeSelf = active;
            Player.objects.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            this.components.Add(component);
            if (this.activeSelf) Player.Awake(component);
            return component;
        }

        public T GetComponent<T>() => this.components.OfType<T>().FirstOrDefault();

        public void SetActive(bool value)
        {
            if (this.activeSelf == value) return;
            this.activeSelf = value;
            foreach (var component in this.components.ToList())
            {
                if (value) Player.Awake(component);
                else Player.Call(component, "OnDisable");
            }
        }
    }

    public class Component
    {
        public GameObject gameObject;

        public T GetComponent<T>() => this.gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component
    {
        internal bool awake, started;
        /// <summary>Each coroutine with the time it may go on.</summary>
        internal readonly Dictionary<IEnumerator, float> routines = new Dictionary<IEnumerator, float>();

        public void StartCoroutine(IEnumerator routine) => this.routines[routine] = 0;
    }

    public class WaitForSeconds
    {
        public readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    /// <summary>
    /// The player loop: Awake on an active object, then Start, Update and coroutines each frame, and
    /// OnAudioFilterRead beside an AudioSource; frames held at targetFrameRate.
    /// </summary>
    public static class Player
    {
        public static readonly List<GameObject> objects = new List<GameObject>();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static int frames;

        internal static void Awake(Component component)
        {
            if (component is MonoBehaviour behaviour && !behaviour.awake)
            {
                behaviour.awake = true;
                Call(behaviour, "Awake");
            }
        }

        internal static void Call(object target, string method, params object[] args)
        {
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, args.Select(a => a.GetType()).ToArray(), null)?.Invoke(target, args);
        }

        static List<Component> Active()
        {
            return objects.Where(o => o.activeSelf).SelectMany(o => o.components).ToList();
        }

        public static void Frame()
        {
            var rate = Application.targetFrameRate;
            var late = clock.ElapsedMilliseconds - frames++ * 1000L / rate;
            if (late > 100)
            {
                clock.Restart();
                frames = 1;
            }
            else if (late < 0)
            {
                Thread.Sleep((int)-late);
            }
            // Time moves by a fixed 1/targetFrameRate each frame, unlike Unity, where Time.time
            // follows real elapsed time.
            Time.time += 1F / rate;
            foreach (var behaviour in Active().OfType<MonoBehaviour>().Where(b => !b.started))
            {
                behaviour.started = true;
                Call(behaviour, "Start");
            }
            foreach (var behaviour in Active().OfType<MonoBehaviour>())
            {
                Call(behaviour, "Update");
                foreach (var (routine, until) in behaviour.routines.ToList())
                {
                    if (Time.time < until) continue;
                    if (routine.MoveNext()) behaviour.routines[routine] = Time.time + ((routine.Current as WaitForSeconds)?.seconds ?? 0);
                    else behaviour.routines.Remove(routine);
                }
            }
            foreach (var source in Active().OfType<AudioSource>())
            {
                var data = new float[44100 / rate * 2];
                // Here OnAudioFilterRead runs on the frame's own thread with a stereo buffer of
                // 44100 / rate samples per channel, unlike Unity, which calls it on its audio
                // thread.
                foreach (var behaviour in source.gameObject.components) Call(behaviour, "OnAudioFilterRead", data, 2);
                source.played.AddRange(data.Select(x => x * source.volume));
            }
        }
    }

    public static class Application
    {
        public static int targetFrameRate;

        public static void Quit()
        {
            // Quit only sends OnApplicationQuit and the process keeps running, unlike Unity, where
            // the player exits.
            foreach (var component in Player.objects.SelectMany(o => o.components).ToList()) Player.Call(component, "OnApplicationQuit");
        }
    }

    public static class QualitySettings
    {
        public static int vSyncCount;
    }

    public static class Time
    {
        public static float time;
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public struct Vector3
    {
        public float x, y, z;
        public static readonly Vector3 zero;

        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    }

    public enum KeyCode
    {
        Return, RightShift, X, Z, UpArrow, DownArrow, LeftArrow, RightArrow
    }

    /// <summary>The host (example/) sets held keys and the mouse position.</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        public static Vector3 mousePosition;
        public static bool anyKey => held.Count > 0;

        public static bool GetKey(KeyCode key) => held.Contains(key);
    }

    public static class Cursor
    {
        public static bool visible = true;
    }

    public static class Screen
    {
        public static bool fullScreen;

        /// <summary>
        /// Ignores all arguments and leaves Screen.fullScreen unchanged, unlike Unity, which
        /// applies them.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen) { }
    }

    public static class PlayerPrefs
    {
        static readonly Dictionary<string, int> prefs = new Dictionary<string, int>();

        public static void SetInt(string key, int value) => prefs[key] = value;
        public static void DeleteKey(string key) => prefs.Remove(key);
        public static void Save() { }
    }

    public class Camera : Component
    {
        public static Camera main { get; private set; }
        public bool orthographic;

        /// <summary>
        /// Each new camera becomes main here, unlike Unity, where main is the enabled camera tagged
        /// MainCamera.
        /// </summary>
        public Camera() => main = this;
    }

    public class AudioSource : Component
    {
        public float volume = 1F;
        public readonly List<float> played = new List<float>();
    }

    public class TextAsset
    {
        public byte[] bytes;
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a) => (this.r, this.g, this.b, this.a) = (r, g, b, a);
    }

    public class Texture2D
    {
        Color32[] pixels;

        public Texture2D(int width, int height) { }

        /// <summary>
        /// Keeps the passed array itself and GetPixels32 hands that same array back, unlike Unity,
        /// which copies pixels into the texture and returns a new array; the size given to the
        /// constructor is ignored.
        /// </summary>
        public void SetPixels32(Color32[] colors) => this.pixels = colors;
        public Color32[] GetPixels32() => this.pixels;
        public void Apply() { }
    }

    public class Material
    {
        public Texture2D mainTexture;
    }

    public class Renderer : Component
    {
        public Material material = new Material();
    }
}

namespace UnityEngine.Assertions
{
    public static class Assert
    {
        public static bool raiseExceptions;
    }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        public string text;
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
    }
}
