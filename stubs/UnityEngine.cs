// Stand-in for the Unity engine and its renderer: only the members that the plugin and the example call.
// GUI draws nothing: it keeps what each frame drew in GUI.Drawn, which whoever runs the frames reads and clears.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>
        /// Runs OnDestroy at once and destroys nothing, where Unity delays the destruction to the
        /// end of the frame.
        /// </summary>
        public static void Destroy(Object obj) { if (obj is MonoBehaviour behaviour) behaviour.SendMessage("OnDestroy"); }
    }

    /// <summary>
    /// SendMessage here reaches only this component and does nothing when the method is missing;
    /// Unity's reaches every script on the GameObject and logs an error when none has it.
    /// </summary>
    public class MonoBehaviour : Object
    {
        /// <summary>Calls this component's method of that name, private ones too, as Unity does.</summary>
        public void SendMessage(string methodName) =>
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
    }

    public sealed class GameObject : Object
    {
        /// <summary>
        /// Only Awake runs, where Unity would also run OnEnable and later Start, and the component
        /// is not tied to this GameObject.
        /// </summary>
        public T AddComponent<T>() where T : MonoBehaviour, new() { T component = new T(); component.SendMessage("Awake"); return component; }
    }

    public static class Time
    {
        public static float unscaledTime { get; set; }
    }

    public enum TextureFormat { RGBA32 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private Color[] pixels;
        public Texture2D(int width, int height) { Resize(width, height); }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height) { }
        internal void Resize(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        // Uploads the pixels to the GPU in Unity; there is none here.
        public void Apply() { }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Sizes the texture from the PNG's IHDR chunk, which follows the signature; the pixels are not decoded.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature) || data[12] != 'I' || data[13] != 'H' || data[14] != 'D' || data[15] != 'R') return false;
            tex.Resize(BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20)));
            return true;
        }
    }

    public static class GUI
    {
        /// <summary>What was drawn since it was last cleared: each label's text, each box's text in [ ], each texture's size in &lt; &gt;.</summary>
        public static readonly List<string> Drawn = new List<string>();
        public static Color color = Color.white;
        public static GUISkin skin = new GUISkin();
        public static void Label(Rect position, string text) => Drawn.Add(text);
        public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(text);
        public static void Box(Rect position, string text, GUIStyle style) => Drawn.Add("[" + text + "]");
        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) => Drawn.Add($"<{image.width}x{image.height}>");
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle(), box = new GUIStyle();
    }

    public sealed class GUIStyleState
    {
        public Color textColor;
    }

    public sealed class GUIStyle
    {
        public TextAnchor alignment;
        public int fontSize;
        public FontStyle fontStyle;
        public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap; normal.textColor = other.normal.textColor; }
    }

    public enum EventType { KeyDown, Used }
    public enum KeyCode { None, F8 }

    public sealed class Event
    {
        public static Event current;
        public EventType type;
        public KeyCode keyCode;
        public void Use() => type = EventType.Used;
    }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public static Color red => new Color(1f, 0f, 0f);
        public static Color green => new Color(0f, 1f, 0f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public enum TextAnchor { MiddleCenter }
    public enum FontStyle { Normal, Bold }
    public enum ScaleMode { StretchToFill, ScaleToFit }
}
