/*
 * Stand-in for Unity's engine, which only runs inside a game: plain values that the example and the
 * tests set each frame, and GUI.Label for the renderer, writing what it would draw to standard output.
 */
using System.Collections.Generic;

namespace UnityEngine;

/// <summary>
/// Imitates the few Unity members the mod uses as plain statics that callers assign each frame,
/// with GUI.Label printing its position, style and text instead of drawing.
/// </summary>
public enum KeyCode { None, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

public enum FontStyle { Normal, Bold }

public static class Time
{
    public static float unscaledDeltaTime, unscaledTime;
}

public static class Input
{
    /// <summary>The keys pressed in the current frame.</summary>
    public static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();

    public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
}

public static class QualitySettings
{
    public static int vSyncCount;
}

public static class Application
{
    public static bool isFocused = true;
    public static int targetFrameRate = -1;
}

public struct RefreshRate
{
    public double value { get; set; }
}

public struct Resolution
{
    public RefreshRate refreshRateRatio { get; set; }
}

public static class Screen
{
    public static int height = 1080;
    public static Resolution currentResolution { get; set; }
}

public static class Mathf
{
    public static int Max(int a, int b) => System.Math.Max(a, b);
}

public struct Color
{
    public float r, g, b, a;

    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

    public override string ToString() => System.FormattableString.Invariant($"({r}, {g}, {b}, {a})");
}

public struct Rect
{
    public float x, y;

    /// <summary>
    /// Width and height are dropped here, while Unity's Rect keeps them.
    /// </summary>
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; }
}

public class GUIStyleState
{
    public Color textColor;
}

public class GUIStyle
{
    public int fontSize;
    public FontStyle fontStyle;
    public GUIStyleState normal = new GUIStyleState();

    public GUIStyle() { }

    public GUIStyle(GUIStyle other)
    {
        fontSize = other.fontSize;
        fontStyle = other.fontStyle;
        normal.textColor = other.normal.textColor;
    }
}

public class GUISkin
{
    public GUIStyle label = new GUIStyle();
}

public static class GUI
{
    public static GUISkin skin = new GUISkin();

    public static void Label(Rect position, string text, GUIStyle style)
    {
        System.Console.WriteLine(System.FormattableString.Invariant(
            $"GUI.Label ({position.x}, {position.y}) {style.fontSize} {style.fontStyle} {style.normal.textColor}: {text}"));
    }
}
