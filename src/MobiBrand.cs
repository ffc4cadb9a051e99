/*
 * Holds the app's design tokens: static colors, factories for gradients and shadows, and constants
 * for spacing, corner radius and text size. AccentFor maps any string to one of the accent pairs
 * through a rolling hash, so the same key always gets the same colors. Every call to a brush or
 * shadow factory returns a new object.
 */
namespace Ixroto.Mobi.Android;

/// <summary>
/// Mobi brand system: palette, type scale and shadows exposed as C#
/// constants and factories.
/// </summary>
public static class MobiBrand
{
    // ---- color -----------------------------------------------------------
    public static readonly Color Teal = Color.FromArgb("#0F766E");
    public static readonly Color TealDeep = Color.FromArgb("#0B4F49");
    public static readonly Color TealBright = Color.FromArgb("#14B8A6");
    public static readonly Color Mint = Color.FromArgb("#2DD4BF");
    public static readonly Color TealSoft = Color.FromArgb("#E1F3F0");

    public static readonly Color Coral = Color.FromArgb("#FF7A59");
    public static readonly Color CoralPressed = Color.FromArgb("#F1613D");
    public static readonly Color CoralSoft = Color.FromArgb("#FFE9E1");

    public static readonly Color Ink = Color.FromArgb("#0B1220");
    public static readonly Color Muted = Color.FromArgb("#64748B");
    public static readonly Color Faint = Color.FromArgb("#94A3B8");

    public static readonly Color Bg = Color.FromArgb("#F4F7F8");
    public static readonly Color Surface = Color.FromArgb("#FFFFFF");
    public static readonly Color Line = Color.FromArgb("#E8EEF0");
    public static readonly Color Field = Color.FromArgb("#F1F5F6");
    public static readonly Color OnDark = Colors.White;

    public static readonly Color Success = Color.FromArgb("#16A34A");
    public static readonly Color SuccessSoft = Color.FromArgb("#DCFCE7");
    public static readonly Color Warning = Color.FromArgb("#F59E0B");
    public static readonly Color WarningSoft = Color.FromArgb("#FEF3C7");
    public static readonly Color Danger = Color.FromArgb("#E11D48");
    public static readonly Color DangerSoft = Color.FromArgb("#FFE4E6");
    public static readonly Color Info = Color.FromArgb("#0EA5E9");
    public static readonly Color InfoSoft = Color.FromArgb("#E0F2FE");

    /// <summary>Deterministic accent pair for a key.</summary>
    public static readonly (Color Fg, Color Bg)[] Accents =
    {
        (Color.FromArgb("#0F766E"), Color.FromArgb("#E1F3F0")),
        (Color.FromArgb("#F1613D"), Color.FromArgb("#FFE9E1")),
        (Color.FromArgb("#4F46E5"), Color.FromArgb("#EEF2FF")),
        (Color.FromArgb("#0284C7"), Color.FromArgb("#E0F2FE")),
        (Color.FromArgb("#D97706"), Color.FromArgb("#FEF3C7")),
        (Color.FromArgb("#059669"), Color.FromArgb("#D1FAE5")),
    };

    public static (Color Fg, Color Bg) AccentFor(string key)
    {
        int h = 0;
        // This is a rolling hash, h*31+ch. After each step the mask clears the sign bit, so an int
        // overflow from the multiply can't leave h negative, and the modulo below always gives a
        // valid index. For example, "ab" gives 97, then 97*31+98 = 3105, and 3105 % 6 = 3 picks
        // the fourth pair. An empty key stays at 0 and gets the first pair. A null key throws.
        foreach (var ch in key) h = (h * 31 + ch) & 0x7fffffff;
        return Accents[h % Accents.Length];
    }

    /// <summary>Hero/stat gradient: deep teal → bright teal diagonal.</summary>
    public static LinearGradientBrush HeroBrush()
    {
        var stops = new GradientStopCollection
        {
            new GradientStop(TealDeep, 0f),
            new GradientStop(Teal, 0.55f),
            new GradientStop(TealBright, 1f),
        };
        // The points (0,0) and (1,1) are relative to the painted area, so the gradient runs from
        // the top-left corner to the bottom-right. The middle stop places plain teal at 55% of the
        // way along.
        return new LinearGradientBrush(stops, new Point(0, 0), new Point(1, 1));
    }

    public static LinearGradientBrush CoralBrush()
    {
        var stops = new GradientStopCollection
        {
            new GradientStop(Coral, 0f),
            new GradientStop(CoralPressed, 1f),
        };
        // Uses the same diagonal as HeroBrush, fading coral into its pressed shade.
        return new LinearGradientBrush(stops, new Point(0, 0), new Point(1, 1));
    }

    // ---- shadows ---------------------------------------------------------
    public static Shadow SoftShadow() => new Shadow
    {
        Brush = new SolidColorBrush(Ink),
        Opacity = 0.08f,
        Radius = 20,
        Offset = new Point(0, 8),
    };

    /// <summary>
    /// A heavier, teal-tinted version of SoftShadow, with higher opacity, a wider blur and a larger
    /// downward offset.
    /// </summary>
    public static Shadow LiftShadow() => new Shadow
    {
        Brush = new SolidColorBrush(Teal),
        Opacity = 0.28f,
        Radius = 22,
        Offset = new Point(0, 10),
    };

    // ---- type + space tokens ---------------------------------------------
    public const double Xs = 4, Sm = 8, Md = 12, Lg = 16, Xl = 20, Xxl = 28;
    public const double RCard = 22, RControl = 14, RSheet = 30, RPill = 999;
    /// <summary>
    /// Font sizes, listed from largest to smallest.
    /// </summary>
    public const double Display = 34, H1 = 26, H2 = 20, Title = 17, Body = 15, Caption = 13, Micro = 11;
}
