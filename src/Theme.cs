using Microsoft.Maui.Graphics;

namespace Ixroto.Mobi.Android;

/// <summary>
/// Единая тема: общие цвета и размеры всего приложения (веб-дизайн Ixroto, фирменный
/// teal). Семантика токенов совпадает со словарём фронтенда (web/src/index.css):
/// primary #0F766E, фон #FAFBFC.
/// Смена фирменного цвета — менять здесь и <c>DorumobiPrimary</c> в styles.xml
/// (системные диалоги Android не тематизируются из XAML).
/// </summary>
public static class Theme
{
    // ─── Радиусы и отступы (8-dp сетка) ────────────────────────────────────
    public const double SpacingXs = 4;
    /// <summary>
    /// Spacing steps by 4. Use these tokens rather than literals so screens stay aligned.
    /// </summary>
    public const double SpacingSm = 8;
    public const double SpacingMd = 12;
    public const double SpacingLg = 16;
    public const double SpacingXl = 20;
    public const double SpacingXxl = 24;

    public const double RadiusCard = 16;   // rounded-2xl карточек — и аватары, и бейджи, и FAB
    public const double RadiusControl = 12; // rounded-xl: карточки allocation, селекторы
    public const double RadiusXl = 20;      // rounded-3xl: панели типа sheet/диалог
    /// <summary>
    /// 999 exceeds half of any realistic control height, so the corners form full semicircles.
    /// </summary>
    public const double RadiusFull = 999;   // capsule / tag

    // ─── Типографика (размер, вес в XAML) ──────────────────────────────────
    public const double Display = 32;
    /// <summary>
    /// Sizes are device-independent units. Weight is set separately in XAML.
    /// </summary>
    public const double Title1 = 26;
    public const double Title2 = 20;
    public const double Body = 16;
    public const double Caption = 13;
    public const double Micro = 11;

    /// <summary>Мягкая тень карточек — эквивалент shadow-sm веба.</summary>
    public static Shadow CardShadow() => new()
    {
        Brush = new SolidColorBrush(Color.FromArgb("#0F172A")),
        Opacity = 0.07f,
        Radius = 16,
        Offset = new Point(0, 4),
    };

    /// <summary>Тень для отделённых от контента панелей (например, нижняя nav-bar).</summary>
    public static Shadow BarShadow() => new()
    {
        Brush = new SolidColorBrush(Color.FromArgb("#0F172A")),
        Opacity = 0.1f,
        Radius = 14,
        Offset = new Point(0, -3),
    };

    // ─── Цвета темы ─────────────────────────────────────────────────────────
    public static readonly Color Primary = Color.FromArgb("#0F766E");
    /// <summary>
    /// PrimaryPressed must stay darker than Primary for the pressed state to be visible.
    /// </summary>
    public static readonly Color PrimaryPressed = Color.FromArgb("#0B5A54"); // primary-hover
    public static readonly Color PrimaryAccent = Color.FromArgb("#14B8A6");  // чистый фирменный teal
    public static readonly Color PrimarySoft = Color.FromArgb("#E0F2F1");    // primary-fix / focus-ring
    /// <summary>
    /// PrimaryChip and PrimarySoft are different tints. Chips use the former and focus rings the
    /// latter.
    /// </summary>
    public static readonly Color PrimaryChip = Color.FromArgb("#DDF8EF");    // primary-soft (бейджи/чипы)
    public static readonly Color Background = Color.FromArgb("#FAFBFC");
    public static readonly Color Surface = Color.FromArgb("#FFFFFF");
    public static readonly Color SurfaceAlt = Color.FromArgb("#F8FFFD");
    public static readonly Color Border = Color.FromArgb("#D8EEE9");         // border-soft (прозрачная граница)
    public static readonly Color BorderSoft = Color.FromArgb("#E2F3EF");     // разделители строк
    public static readonly Color TextPrimary = Color.FromArgb("#0F172A");
    public static readonly Color TextSecondary = Color.FromArgb("#64748B");
    /// <summary>
    /// Lighter than TextSecondary on purpose. Do not use it for readable content.
    /// </summary>
    public static readonly Color TextPlaceholder = Color.FromArgb("#94A3B8"); // подсказки/плейсхолдеры (осознанно светлее вторичного)

    // Статусные цвета — строго семантика: deficit / rejection / paid / overdue.
    // Не использовать как декор.
    public static readonly Color Success = Color.FromArgb("#16A34A");
    /// <summary>
    /// Status colours carry meaning. The soft variants are their matching backgrounds.
    /// </summary>
    public static readonly Color SuccessSoft = Color.FromArgb("#DCFCE7");
    public static readonly Color Warning = Color.FromArgb("#F59E0B");
    /// <summary>
    /// WarningSoft has the same hex as AccentAmberSoft, but they are separate fields, so changing
    /// one does not change the other.
    /// </summary>
    public static readonly Color WarningSoft = Color.FromArgb("#FEF3C7");
    public static readonly Color Danger = Color.FromArgb("#DC2626");
    public static readonly Color DangerSoft = Color.FromArgb("#FDE7E7");
    public static readonly Color Info = Color.FromArgb("#0EA5E9");

    // Дополнительные акценты для цветовой идентификации — разная категория,
    // не статус. Canonical-пары (фон + тон) реестра доступны через AccentPairs.
    public static readonly Color Accent2 = Color.FromArgb("#6366F1");    // indigo
    public static readonly Color Field = Color.FromArgb("#F1F5F9");      // input/filter background

    // ─── Канонический реестр дополнительных акцентов (per-item стабильная пара) ─
    // teal = primary brand (remap/replace старых Teal* токенов).
    public static readonly Color AccentTeal = Color.FromArgb("#0F766E");
    /// <summary>
    /// AccentTeal repeats the Primary hex in its own field. A brand colour change must update both,
    /// plus styles.xml.
    /// </summary>
    public static readonly Color AccentTealSoft = Color.FromArgb("#E6F4F2");
    public static readonly Color AccentAmber = Color.FromArgb("#D97706");
    public static readonly Color AccentAmberSoft = Color.FromArgb("#FEF3C7");
    public static readonly Color AccentIndigo = Color.FromArgb("#4F46E5");
    public static readonly Color AccentIndigoSoft = Color.FromArgb("#EEF2FF");
    public static readonly Color AccentRose = Color.FromArgb("#E11D48");
    public static readonly Color AccentRoseSoft = Color.FromArgb("#FFE4E6");
    public static readonly Color AccentSky = Color.FromArgb("#0284C7");
    public static readonly Color AccentSkySoft = Color.FromArgb("#E0F2FE");
    /// <summary>
    /// Items keep their colour only while this order and count stay fixed. Reordering, or adding a
    /// pair under hash-based picking, recolours existing items.
    /// </summary>
    public static readonly Color AccentEmerald = Color.FromArgb("#059669");
    public static readonly Color AccentEmeraldSoft = Color.FromArgb("#D1FAE5");

    /// <summary>
    /// Стабильное назначение пары (Accent, AccentSoft) по индексу/хешу item.
    /// </summary>
    public static readonly (Color Accent, Color Soft)[] AccentPairs = new[]
    {
        (AccentTeal, AccentTealSoft),
        (AccentAmber, AccentAmberSoft),
        (AccentIndigo, AccentIndigoSoft),
        (AccentRose, AccentRoseSoft),
        (AccentSky, AccentSkySoft),
        (AccentEmerald, AccentEmeraldSoft)
    };
}
