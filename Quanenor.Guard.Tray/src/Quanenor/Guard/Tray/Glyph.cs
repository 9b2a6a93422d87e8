using System.Drawing;
using System.Linq;

namespace Quanenor.Guard.Tray;

/// <summary>
/// Fluent/MDL2 glyph font codepoints for the nav icons + inline icons. The font name
/// is resolved by a runtime scan rather than a hard-coded family: "Segoe Fluent Icons"
/// is the modern glyph font on Windows 11, "Segoe MDL2 Assets" is its Win10 fallback.
/// </summary>
internal static class Glyph
{
    // Category / nav icons (sidebar).
    public const string Home = "\uE80F";
    public const string Clock = "\uE823";
    public const string Globe = "\uE774";   // sites
    public const string Apps = "\uE71D";    // apps / grid of squares
    public const string Chat = "\uE8BD";    // AI & accountability
    public const string Settings = "\uE713";
    public const string Shield = "\uEA18";
    public const string Warning = "\uE7BA"; // incidents

    // Inline icons in cards / headers.
    public const string Down = "\uE70D";    // dropdown chevron
    public const string Right = "\uE76C";   // arrow-right
    public const string Search = "\uE721";  // magnifying glass
    public const string Block = "\uE711";   // cancel/circle-slash
    public const string Check = "\uE73E";   // status good
    public const string Refresh = "\uE72C";
    public const string Info = "\uE946";
    public const string Lock = "\uE72E";    // integrity
    public const string Network = "\uE968";
    public const string Pc = "\uE7F8";      // this device
    public const string Bell = "\uEA8F";
    public const string Timer = "\uE916";   // stopwatch
    public const string Link = "\uE71B";    // ExternalLink

    /// <summary>
    /// Checked once, when Glyph is first used; a font installed later is picked up only after a
    /// restart.
    /// </summary>
    private static readonly string Family = FontFamily.Families
        .Any(f => f.Name == "Segoe Fluent Icons") ? "Segoe Fluent Icons" : "Segoe MDL2 Assets";

    /// <summary>
    /// Each call makes a new Font that the caller owns and disposes. Theme.Ui and Theme.Semi work
    /// the same way.
    /// </summary>
    public static Font Font(float size) => new(Family, size);
}

/// <summary>GDI+ theme constants: fonts and palette shared by the dashboard.</summary>
internal static class Theme
{
    // Always Segoe UI, never Monospace.
    public static Font Ui(float s, FontStyle st = FontStyle.Regular) => new("Segoe UI", s, st);
    // True semibold weight: "Segoe UI Semibold" (600). Bold (700) renders noticeably
    // heavier, so the named font has to be used directly here.
    public static Font Semi(float s) => new("Segoe UI Semibold", s);

    // Palette values.
    public static readonly Color Bg = Color.FromArgb(0xF7, 0xF8, 0xFA);
    /// <summary>
    /// Bg fills the form and Side the sidebar; Accent marks the selected nav row, and Text the
    /// others.
    /// </summary>
    public static readonly Color Side = Color.FromArgb(0xEE, 0xF0, 0xF5);
    public static readonly Color Card = Color.White;
    public static readonly Color Text = Color.FromArgb(0x1C, 0x1E, 0x26);
    public static readonly Color Muted = Color.FromArgb(0x64, 0x6A, 0x78);
    public static readonly Color Line = Color.FromArgb(0xE2, 0xE5, 0xEB);
    public static readonly Color Accent = Color.FromArgb(0x4F, 0x46, 0xE5);
    public static readonly Color Good = Color.FromArgb(0x16, 0x87, 0x54);
    public static readonly Color GoodBg = Color.FromArgb(0xE8, 0xF6, 0xEE);
    public static readonly Color Warn = Color.FromArgb(0xB4, 0x64, 0x00);
    public static readonly Color WarnBg = Color.FromArgb(0xFD, 0xF3, 0xE1);
    public static readonly Color Bad = Color.FromArgb(0xBE, 0x28, 0x32);
}
