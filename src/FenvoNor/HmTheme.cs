/*
 * Holds a set of colors, a font family name, a rounding flag and an optional callback; each field
 * has a default and stays public, so callers can overwrite it before use.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace FenvoNor;

public sealed class HmTheme
{
    public bool Rounded;
    /// <summary>
    /// Null unless assigned, so a caller must check it before invoking it.
    /// </summary>
    public Action<nint>? OnHandle;
    /// <summary>
    /// Color.FromRgb sets alpha to 255, so every default color below is fully opaque.
    /// </summary>
    public Color Bg = Color.FromRgb(0x15, 0x18, 0x1d);
    public Color Fg = Color.FromRgb(0xe8, 0xea, 0xed);
    public Color Muted = Color.FromRgb(0xae, 0xb4, 0xbd);
    public Color Line = Color.FromRgb(0x2a, 0x2f, 0x37);
    public Color FieldBg = Color.FromRgb(0x0d, 0x0f, 0x12);
    public Color ButtonBg = Color.FromRgb(0x24, 0x29, 0x32);
    public Color ButtonHover = Color.FromRgb(0x2e, 0x34, 0x3e);
    public Color Primary = Color.FromRgb(0x2f, 0xb3, 0x7a);
    public Color PrimaryFg = Color.FromRgb(0x04, 0x17, 0x0e);
    public Color Bad = Color.FromRgb(0xf2, 0x8b, 0x8b);
    public Color Ok = Color.FromRgb(0x7f, 0xd9, 0xb2);
    public string FontName = "Segoe UI";
}
