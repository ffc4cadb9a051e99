/*
 * Builds the shared .NET MAUI widgets for the Mobi apps as static factory methods, each returning
 * a newly constructed view styled from the MobiBrand colours, sizes, radii, brushes and shadows.
 * The simpler helpers feed the composite ones: Glyph supplies the icons inside Field, SearchField,
 * Chip, IconBadge and EmptyState; Ghost becomes SectionHeader's action; Cta becomes EmptyState's
 * button. The class holds no state, so calls can be made in any order. Click handlers are attached
 * only when both the button text and the handler are supplied.
 */
using System;
using System.Linq;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls.Shapes;

namespace Ixroto.Mobi.Android;

/// <summary>
/// Small composable widget helpers shared by both the customer and business apps.
/// </summary>
public static class MobiUi
{
    // ---------- Text ----------
    public static Label H1(string t) => new() { Text = t, FontSize = MobiBrand.H1, FontAttributes = FontAttributes.Bold, TextColor = MobiBrand.Ink };
    /// <summary>
    /// Same bold ink styling as H1, at the smaller MobiBrand.H2 size.
    /// </summary>
    public static Label H2(string t) => new() { Text = t, FontSize = MobiBrand.H2, FontAttributes = FontAttributes.Bold, TextColor = MobiBrand.Ink };
    /// <summary>
    /// Bold ink label at MobiBrand.Title size, the same size SectionHeader uses for its titles.
    /// </summary>
    public static Label Title(string t) => new() { Text = t, FontSize = MobiBrand.Title, FontAttributes = FontAttributes.Bold, TextColor = MobiBrand.Ink };
    /// <summary>
    /// Regular-weight ink text at body size, for running copy.
    /// </summary>
    public static Label Body(string t) => new() { Text = t, FontSize = MobiBrand.Body, TextColor = MobiBrand.Ink };
    /// <summary>
    /// Secondary text in the muted colour; size defaults to the caption size but callers may pass
    /// any size.
    /// </summary>
    public static Label Muted(string t, double size = MobiBrand.Caption) => new() { Text = t, FontSize = size, TextColor = MobiBrand.Muted };

    /// <summary>A glyph from the MaterialIcons font.</summary>
    public static Label Glyph(string g, Color c, double size = 20) => new()
    {
        Text = g,
        FontFamily = "MaterialIcons",
        TextColor = c,
        FontSize = size,
        VerticalOptions = LayoutOptions.Center,
        HorizontalOptions = LayoutOptions.Center
    };

    /// <summary>The IXROTO + MOBI wordmark — the MOBI half is set inside a coral lockup.</summary>
    public static View Wordmark(double size = MobiBrand.Display)
    {
        // The two halves sit side by side with 8 units between the plain word and the coral pill.
        var row = new HorizontalStackLayout { Spacing = 8 };
        // Uses the on-dark text colour, so the wordmark is meant to sit on a dark or teal
        // background such as Hero.
        row.Children.Add(new Label { Text = "IXROTO", FontSize = size, FontAttributes = FontAttributes.Bold, TextColor = MobiBrand.OnDark });
        // Every dimension of the pill scales with size: at size 40 the corner radius is 11.2, the
        // padding is 10.4 by 2.4, and the MOBI text is 24.8, so the lockup keeps its shape at any
        // size.
        row.Children.Add(new Border
        {
            BackgroundColor = MobiBrand.Coral,
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(size * 0.28) },
            Padding = new Thickness(size * 0.26, size * 0.06),
            VerticalOptions = LayoutOptions.Center,
            Content = new Label { Text = "MOBI", FontSize = size * 0.62, FontAttributes = FontAttributes.Bold, TextColor = MobiBrand.OnDark }
        });
        // Returned as a plain View, so callers can only place it and cannot rely on it being a
        // stack.
        return row;
    }

    // ---------- Surfaces ----------
    /// <summary>Teal header band behind a screen's top content.</summary>
    public static Border Hero(View content, Thickness? padding = null) => new Border
    {
        StrokeThickness = 0,
        Background = MobiBrand.HeroBrush(),
        StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(0, 0, MobiBrand.RSheet, MobiBrand.RSheet) },
        Padding = padding ?? new Thickness(20, 22, 20, 26),
        Content = content
    };

    /// <summary>A white rounded tile that floats above the background — the app's main container.</summary>
    public static Border Card(View content, Thickness? padding = null) => new Border
    {
        BackgroundColor = MobiBrand.Surface,
        StrokeThickness = 0,
        StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(MobiBrand.RCard) },
        Padding = padding ?? new Thickness(16),
        Shadow = MobiBrand.SoftShadow(),
        Content = content
    };

    // ---------- Inputs ----------
    public static Entry Entry(string placeholder, bool password = false, Keyboard? keyboard = null) => new()
    {
        Placeholder = placeholder,
        IsPassword = password,
        Keyboard = keyboard ?? Keyboard.Default,
        TextColor = MobiBrand.Ink,
        PlaceholderColor = MobiBrand.Faint,
        BackgroundColor = Colors.Transparent,   // the wrapping Field supplies the fill and icon
        FontSize = MobiBrand.Body
    };

    /// <summary>
    /// A rounded, padded field with an optional leading glyph — the one input shape the whole app uses, so every
    /// screen reads the same.
    /// </summary>
    public static Border Field(Entry entry, string? glyph = null)
    {
        // The column spacing only matters when the glyph column exists.
        var grid = new Grid { ColumnSpacing = 8 };

        // A null glyph gives a single-cell grid; an empty string still takes the two-column path.
        if (glyph is not null)
        {
            // The Auto column is only as wide as the icon needs.
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            // The Star column gives the entry all of the remaining width.
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            // The icon is fixed at 20 in the faint colour, so it reads as a hint rather than
            // content.
            grid.Add(Glyph(glyph, MobiBrand.Faint, 20), 0, 0);
            // The caller's Entry is placed inside this grid, so that same Entry should not also be
            // added to another layout.
            grid.Add(entry, 1, 0);
        }
        else
        {
            // With no column definitions the entry fills the grid's only cell.
            grid.Add(entry);
        }

        // The rounded MobiBrand.Field fill shows through the transparent Entry, so the whole pill
        // reads as a single control.
        return new Border
        {
            BackgroundColor = MobiBrand.Field,
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(MobiBrand.RControl) },
            Padding = new Thickness(14, 4),
            Content = grid
        };
    }

    /// <summary>A wider, shadowed search field with a leading search glyph.</summary>
    public static Border SearchField(Entry entry)
    {
        // SearchField always has an icon, so the two columns are set up unconditionally.
        var grid = new Grid { ColumnSpacing = 8 };
        // Auto column sized to the search icon.
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        // Star column, so the entry takes the rest of the width.
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        // The search icon is teal and slightly larger (22) than Field's faint 20 icon, which marks
        // this as the main search input.
        grid.Add(Glyph(Icons.Search, MobiBrand.Teal, 22), 0, 0);
        // The entry goes in column 1, beside the icon.
        grid.Add(entry, 1, 0);

        // Unlike Field, it uses the surface colour with a soft shadow and a fixed 16 radius, so it
        // floats like a Card.
        return new Border
        {
            BackgroundColor = MobiBrand.Surface,
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(16) },
            Padding = new Thickness(16, 6),
            Shadow = MobiBrand.SoftShadow(),
            Content = grid
        };
    }

    // ---------- Buttons ----------
    public static Button Cta(string text) => new()
    {
        Text = text,
        Background = MobiBrand.CoralBrush(),
        TextColor = MobiBrand.OnDark,
        FontAttributes = FontAttributes.Bold,
        FontSize = MobiBrand.Body,
        CornerRadius = 14,
        HeightRequest = 54,
        Shadow = MobiBrand.LiftShadow()
    };

    /// <summary>
    /// Solid teal version of Cta: a flat colour with no gradient brush and no shadow, and 2 units
    /// shorter (52 against 54).
    /// </summary>
    public static Button TealCta(string text) => new()
    {
        Text = text,
        BackgroundColor = MobiBrand.Teal,
        TextColor = MobiBrand.OnDark,
        FontAttributes = FontAttributes.Bold,
        FontSize = MobiBrand.Body,
        CornerRadius = 14,
        HeightRequest = 52
    };

    /// <summary>Pale teal button for secondary CTAs.</summary>
    public static Button Soft(string text, Color? fg = null, Color? bg = null) => new()
    {
        Text = text,
        BackgroundColor = bg ?? MobiBrand.TealSoft,
        TextColor = fg ?? MobiBrand.Teal,
        FontAttributes = FontAttributes.Bold,
        FontSize = MobiBrand.Body,
        CornerRadius = 14,
        HeightRequest = 48
    };

    /// <summary>Tiny teal text button used for screen actions ("All", "Reset filters").</summary>
    public static Button Ghost(string text) => new()
    {
        Text = text,
        BackgroundColor = Colors.Transparent,
        TextColor = MobiBrand.Teal,
        FontAttributes = FontAttributes.Bold,
        FontSize = MobiBrand.Caption
    };

    /// <summary>A round icon button of diameter <paramref name="d"/>.</summary>
    public static Button IconButton(string glyph, Color fg, Color bg, double d = 46) => new()
    {
        Text = glyph,
        FontFamily = "MaterialIcons",
        FontSize = d * 0.44,
        TextColor = fg,
        BackgroundColor = bg,
        CornerRadius = (int)(d / 2),
        WidthRequest = d,
        HeightRequest = d,
        Padding = 0
    };

    // ---------- Chips & badges ----------
    /// <summary>Inline status/info pill; <paramref name="glyph"/> is prepended so badges can carry an icon.</summary>
    public static Border Chip(string text, Color fg, Color bg, string? glyph = null)
    {
        // With no glyph the chip is a single label; with one, a 14-unit icon comes first in the
        // same colour as the text, and the text is vertically centred against it.
        View content = glyph is null
            ? new Label { Text = text, TextColor = fg, FontSize = MobiBrand.Caption, FontAttributes = FontAttributes.Bold }
            : new HorizontalStackLayout
            {
                Spacing = 5,
                Children =
                {
                    Glyph(glyph, fg, 14),
                    new Label { Text = text, TextColor = fg, FontSize = MobiBrand.Caption, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center }
                }
            };

        // Start alignment keeps the pill as wide as its text instead of stretching across its
        // parent.
        return new Border
        {
            BackgroundColor = bg,
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(MobiBrand.RPill) },
            Padding = new Thickness(11, 6),
            HorizontalOptions = LayoutOptions.Start,
            Content = content
        };
    }

    /// <summary>Rounded glyph badge, coloured from its foreground/background pair.</summary>
    public static Border IconBadge(string glyph, (Color Fg, Color Bg) pair, double d = 48) => new()
    {
        BackgroundColor = pair.Bg,
        StrokeThickness = 0,
        StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(d * 0.34) },
        WidthRequest = d,
        HeightRequest = d,
        Content = Glyph(glyph, pair.Fg, d * 0.46)
    };

    /// <summary>Circular avatar with the name's initials on its accent pair.</summary>
    public static Border Avatar(string name, double d = 52)
    {
        // The colour pair is chosen from the name, so it is looked up before any null handling
        // below.
        var pair = MobiBrand.AccentFor(name);
        // A null name becomes "?", and splitting on spaces with empty entries removed ignores
        // extra spaces, so "  ada   lovelace " gives two words.
        var parts = (name ?? "?").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Takes the upper-cased first letter of at most two words: "ada lovelace king" gives "AL",
        // and a single word gives one letter.
        var initials = string.Concat(parts.Take(2).Select(w => char.ToUpperInvariant(w[0])));
        // The radius is half the diameter, so the square border is drawn as a circle.
        return new Border
        {
            BackgroundColor = pair.Bg,
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(d / 2) },
            WidthRequest = d,
            HeightRequest = d,
            Content = new Label
            {
                Text = string.IsNullOrEmpty(initials) ? "?" : initials,
                TextColor = pair.Fg,
                FontAttributes = FontAttributes.Bold,
                FontSize = d * 0.36,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            }
        };
    }

    // ---------- Rows ----------
    public static Label Price(decimal amount, string currency, double size = MobiBrand.H2) => new()
    {
        FormattedText = new FormattedString
        {
            Spans =
            {
                new Span { Text = $"{amount:0.##}", FontAttributes = FontAttributes.Bold, FontSize = size, TextColor = MobiBrand.Ink },
                new Span { Text = " " + currency, FontSize = size * 0.6, TextColor = MobiBrand.Muted, FontAttributes = FontAttributes.Bold }
            }
        }
    };

    /// <summary>A section title row with an optional teal action on the right ("Open now                  See all →").</summary>
    public static View SectionHeader(string title, string? action = null, EventHandler? onAction = null)
    {
        // Two columns: the title takes the Star space and the action sits at its natural width on
        // the right edge.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        // Uses the same styling as the Title helper.
        grid.Add(new Label { Text = title, FontSize = MobiBrand.Title, FontAttributes = FontAttributes.Bold, TextColor = MobiBrand.Ink }, 0, 0);
        // With no action text there is no button, and any onAction passed is ignored.
        if (action is not null)
        {
            // Reuses the Ghost style so section actions look the same as other small screen
            // actions.
            var b = Ghost(action);
            // An action with no handler is still shown but does nothing when tapped.
            if (onAction is not null) b.Clicked += onAction;
            // The button goes in the Auto column, at the right edge.
            grid.Add(b, 1, 0);
        }
        // The grid is returned as a View.
        return grid;
    }

    /// <summary>Padded illustration placeholder shown when a list or search comes back empty.</summary>
    public static View EmptyState(string glyph, string title, string subtitle, string? cta = null, EventHandler? onCta = null)
    {
        // The centred stack with generous vertical padding keeps the placeholder in the middle of
        // an otherwise empty list area.
        var stack = new VerticalStackLayout
        {
            Spacing = 10,
            Padding = new Thickness(24, 40),
            HorizontalOptions = LayoutOptions.Center
        };

        // The illustration is a 96-unit rounded pale-teal tile holding a 44-unit teal glyph.
        stack.Children.Add(new Border
        {
            BackgroundColor = MobiBrand.TealSoft,
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(28) },
            WidthRequest = 96, HeightRequest = 96,
            HorizontalOptions = LayoutOptions.Center,
            Content = Glyph(glyph, MobiBrand.Teal, 44)
        });
        // The title is centred so that it lines up under the tile.
        stack.Children.Add(new Label { Text = title, FontSize = MobiBrand.H2, FontAttributes = FontAttributes.Bold, TextColor = MobiBrand.Ink, HorizontalTextAlignment = TextAlignment.Center });
        // The subtitle is muted and centred, beneath the title.
        stack.Children.Add(new Label { Text = subtitle, FontSize = MobiBrand.Body, TextColor = MobiBrand.Muted, HorizontalTextAlignment = TextAlignment.Center });

        // The button only appears when cta text is given.
        if (cta is not null)
        {
            // Built with the coral Cta style, so the empty state's action is the screen's primary
            // one.
            var b = Cta(cta);
            // Fixes the button at 220 wide inside the centred stack.
            b.WidthRequest = 220;
            // As in SectionHeader, a button without a handler is still added.
            if (onCta is not null) b.Clicked += onCta;
            stack.Children.Add(b);
        }

        // The stack is returned as a View for the caller to place.
        return stack;
    }

    /// <summary>
    /// The order lifecycle drawn as four segments — reached ones filled teal, the rest a faint track. A
    /// declined/cancelled order shows the whole track faint.
    /// </summary>
    public static View StatusStepper(string status)
    {
        // The order of this array is the lifecycle order; a status's index is how far along the
        // order has got.
        var steps = new[] { "new", "accepted", "ready", "done" };
        // The status is compared exactly and is case-sensitive, so "Declined" would not count as
        // stopped.
        bool stopped = status == "declined" || status == "cancelled";
        // Unknown statuses give -1, so no segment is filled; "ready" gives 2.
        int reached = Array.IndexOf(steps, status);

        // Segments are laid out left to right with 6 units between them.
        var stack = new HorizontalStackLayout { Spacing = 6, VerticalOptions = LayoutOptions.Center };
        // There is one segment for each lifecycle step.
        for (int i = 0; i < steps.Length; i++)
        {
            // A segment is filled when its index is at or before the reached step: for "ready",
            // segments 0 to 2 are teal and the last is faint; a stopped status overrides this and
            // leaves every segment faint.
            bool on = !stopped && reached >= i;
            // Each segment is a 6-unit-high pill, teal when reached and the line colour otherwise.
            stack.Children.Add(new Border
            {
                BackgroundColor = on ? MobiBrand.Teal : MobiBrand.Line,
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(MobiBrand.RPill) },
                HeightRequest = 6,
                WidthRequest = i == steps.Length - 1 ? 18 : 34
            });
        }
        // The row is returned as a View.
        return stack;
    }
}
