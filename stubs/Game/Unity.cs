// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.Events), not Unity itself: plain holders
// for what the plugin calls, a frame runner and the few hooks a host needs (press a key, set the time). No rendering.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Plain holders for the engine types the plugin touches, driven by a host through
    /// EngineLoop.Frame, Input.Press and Time.time. Every GameObject sits in one static registry
    /// that scene unload, activity checks and message calls all work from.
    /// </summary>
    public class Object
    {
        public string name;

        /// <summary>
        /// Only null is false here; Unity also gives false for an object that has been destroyed.
        /// </summary>
        public static implicit operator bool(Object o) => !(o is null);

        /// <summary>A fresh active copy of the prefab; each component is copied and woken, so a Container gets its
        /// own empty inventory and a ZNetView its own ZDO.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            // Only the root's own components are copied, shallowly through MemberwiseClone, and
            // rotation is ignored; Unity clones the whole hierarchy, children included.
            var copy = new GameObject(original.name);
            copy.transform.position = position;
            foreach (Component c in original.m_components.Where(c => !(c is Transform)).ToList())
                copy.Attach(c.Copy());
            return copy;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (target is GameObject go) go.m_keep = true;
        }

        /// <summary>Components of active objects, as Unity finds them; prefabs are kept inactive, out of the scene.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.s_all.Where(g => g.activeInHierarchy).SelectMany(g => g.m_components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_keep;

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
            s_all.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal GameObject Root => transform.parent == null ? this : transform.parent.gameObject.Root;

        /// <summary>
        /// Only flips the flag; Unity also sends OnEnable or OnDisable.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public T AddComponent<T>() where T : Component, new() => Attach(new T());
        public Component AddComponent(Type type) => Attach((Component)Activator.CreateInstance(type));
        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        /// <summary>Unity calls Awake as soon as a component is added.</summary>
        internal T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            m_components.Add(component);
            // Awake runs here even on an inactive object; Unity holds it back until the object
            // becomes active.
            component.Call("Awake");
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        internal Component Copy() => (Component)MemberwiseClone();

        /// <summary>Runs a message method (Awake, Start, Update) by name, private ones included, as Unity does.</summary>
        internal void Call(string method)
        {
            for (Type t = GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Vector3 forward = new Vector3(0f, 0f, 1f);
        public Transform parent { get; private set; }
        /// <summary>
        /// worldPositionStays is ignored and position is left untouched; Unity recomputes the local
        /// position so the world position is kept.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays) => parent = p;
    }

    public class RectTransform : Component
    {
        public Vector2 anchorMin, anchorMax, offsetMin, offsetMax, sizeDelta, anchoredPosition;
    }

    public class MonoBehaviour : Component
    {
        internal bool m_started;
    }

    /// <summary>The host's side of the engine: one frame, and a new scene.</summary>
    public static class EngineLoop
    {
        /// <summary>Start once for each new MonoBehaviour, then Update on every active one; keys last one frame.</summary>
        public static void Frame()
        {
            List<MonoBehaviour> live = Object.FindObjectsOfType<MonoBehaviour>().ToList();
            foreach (MonoBehaviour b in live.Where(b => !b.m_started)) { b.m_started = true; b.Call("Start"); }
            foreach (MonoBehaviour b in live) b.Call("Update");
            Input.s_down.Clear();
        }

        /// <summary>Unloads the scene: only objects under a DontDestroyOnLoad root stay.</summary>
        public static void NewScene() => GameObject.s_all.RemoveAll(g => !g.Root.m_keep);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
    }

    public struct Vector2i
    {
        public int x, y;
        public Vector2i(int x, int y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => FormattableString.Invariant($"({x:0.0}, {y:0.0}, {z:0.0})");
    }

    public struct Quaternion
    {
        public static Quaternion identity => new Quaternion();
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color black => new Color(0f, 0f, 0f);
        public static Color white => new Color(1f, 1f, 1f);
        public static Color yellow => new Color(1f, 0.92156863f, 0.015686275f);
    }

    public static class ColorUtility
    {
        private static readonly Dictionary<string, Color> Named = new Dictionary<string, Color>
        {
            ["white"] = Color.white, ["black"] = Color.black, ["yellow"] = Color.yellow, ["orange"] = new Color(1f, 0.64705884f, 0f),
        };

        public static string ToHtmlStringRGBA(Color c) =>
            string.Concat(new[] { c.r, c.g, c.b, c.a }.Select(v => ((int)Math.Round(Math.Clamp(v, 0f, 1f) * 255f)).ToString("X2")));

        /// <summary>Reads #RRGGBB, #RRGGBBAA or a colour name.</summary>
        public static bool TryParseHtmlString(string s, out Color color)
        {
            color = default;
            if (s == null) return false;
            if (Named.TryGetValue(s.ToLowerInvariant(), out color)) return true;
            // The short #RGB and #RGBA forms, which Unity accepts, fail here.
            if ((s.Length != 7 && s.Length != 9) || s[0] != '#'
                || !uint.TryParse(s.Substring(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint v)) return false;
            if (s.Length == 7) v = v << 8 | 0xFF;
            color = new Color((v >> 24) / 255f, (v >> 16 & 0xFF) / 255f, (v >> 8 & 0xFF) / 255f, (v & 0xFF) / 255f);
            return true;
        }
    }

    public class Font : Object { }

    public static class Resources
    {
        /// <summary>
        /// Always a new object named after the path, whatever the path; Unity loads the real
        /// built-in asset.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };
    }

    public enum KeyCode { None, Return, Escape, N, R, T, Y, Alpha1, Alpha2, Alpha3, F6, F7, F8 }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
        /// <summary>The host presses a key for the next frame.</summary>
        public static void Press(KeyCode key) => s_down.Add(key);
    }

    public static class Time
    {
        /// <summary>Seconds since the start; the host moves it on.</summary>
        public static float time;
    }

    public static class Random
    {
        public static System.Random s_source = new System.Random();
        public static int Range(int minInclusive, int maxExclusive) => s_source.Next(minInclusive, maxExclusive);
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }

    public enum RenderMode { ScreenSpaceOverlay }
    public enum TextAnchor { UpperLeft, MiddleCenter }
    public enum HorizontalWrapMode { Wrap, Overflow }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> m_calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_calls.Add(call);
        public void Invoke() { foreach (UnityAction call in m_calls.ToList()) call(); }
    }
}

namespace UnityEngine.UI
{
    public class Canvas : Component
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public class CanvasScaler : Component { }
    public class GraphicRaycaster : Component { }

    public class Graphic : Component
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Image : Graphic { }

    public class Text : Graphic
    {
        public string text = "";
        public Font font;
        public int fontSize;
        public TextAnchor alignment;
        public HorizontalWrapMode horizontalOverflow;
    }

    public class Button : Component
    {
        public Graphic targetGraphic;
        public bool interactable = true;
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        public class ButtonClickedEvent : Events.UnityEvent { }
    }
}
