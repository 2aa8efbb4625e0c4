// Stands in for the Unity engine: a plain stand-in with only the members that the plug-in, the
// example and the tests call, plus Engine, the frame loop that the real engine keeps to itself.
// GUI.Label writes its text to the console in place of a renderer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;
        public HideFlags hideFlags;

        /// <summary>
        /// The body is empty here; in Unity this keeps the object alive when a new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// Marks the object destroyed at once, whereas Unity delays the destruction until after the
        /// current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            obj.destroyed = true;
            if (obj is GameObject go) foreach (var c in go.components) c.destroyed = true;
        }

        // As in the engine, a destroyed object compares equal to null.
        private static bool Alive(Object o) => (object)o != null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => (!Alive(a) && !Alive(b)) || ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        /// <summary>
        /// The name is ignored here, while Unity gives the new object that name.
        /// </summary>
        public GameObject(string name) { }

        /// <summary>
        /// Calls the new component's Awake straight away, as the engine does.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            if (c is MonoBehaviour b) MonoBehaviour.live.Add(b);
            Engine.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() => components.Where(c => c != null).OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
    }

    /// <summary>
    /// The engine's frame loop: the host calls RunFrame where the engine would run a frame.
    /// </summary>
    public static class Engine
    {
        internal static KeyCode pressed;

        public static void RunFrame(float seconds)
        {
            Time.realtimeSinceStartup += seconds;
            foreach (var name in new[] { "Update", "LateUpdate", "OnGUI" })
                foreach (var b in MonoBehaviour.live.ToArray())
                    if (b != null) Call(b, name);
            pressed = KeyCode.None;
        }

        /// <summary>
        /// The key counts as pressed down during the next frame only.
        /// </summary>
        public static void PressKey(KeyCode key) => pressed = key;

        internal static void Call(object target, string name) =>
            target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(target, null);
    }

    public enum HideFlags { HideAndDontSave = 61 }

    public enum KeyCode { None = 0, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15 }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => key == Engine.pressed;
    }

    public static class Time
    {
        /// <summary>
        /// Moves only when RunFrame adds its seconds, unlike Unity, where it follows real time.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class Application
    {
        /// <summary>
        /// A fixed value here; Unity returns the version set for the build.
        /// </summary>
        public static string version => "1.0";
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed sizes here, where Unity reports the current screen's.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style) =>
            Console.WriteLine("[GUI] " + text + " at " + position + " in " + style.normal.textColor);
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public int fontSize;
        public FontStyle fontStyle;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle;
            normal.textColor = other.normal.textColor;
        }
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public enum TextAnchor { MiddleCenter = 4 }

    public enum FontStyle { Bold = 1 }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }

        public override string ToString() => "(x:" + x + ", y:" + y + ", width:" + width + ", height:" + height + ")";
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }
}
