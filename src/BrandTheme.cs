/*
 * Exposes the app's theme as fixed slogan text plus three views of each configured colour: the raw
 * string from AppConfig.Theme, a parsed WPF Color, and a fresh SolidColorBrush. Each layer is
 * computed from the one before on every read (brush from Color, Color from string, string from
 * AppConfig.Theme), and nothing is cached. A theme string that ColorConverter cannot parse
 * surfaces as an exception on first use of its Color or brush, not at startup. Parsing and
 * allocation repeat on every access.
 */
using System.Windows.Media;

namespace TorroVio;

public static partial class BrandConfig
{
    /// <summary>
    /// Constant display strings, not theme-driven. They are compiled into callers as literals, so
    /// changing them requires rebuilding any assembly that references them.
    /// </summary>
    public const string MainSlogan = "—国内高质量IP代理";
    public const string LoginSlogan = "安全 · 稳定 · 高速";
    /// <summary>
    /// Uses the same three words as LoginSlogan in a different order, so the two screens can be
    /// worded independently.
    /// </summary>
    public const string MainSubSlogan = "安全 · 高速 · 稳定";

    /// <summary>
    /// Each string property reads AppConfig.Theme at access time rather than copying it once, so
    /// whatever AppConfig.Theme holds when a property is read is what callers get.
    /// </summary>
    public static string PrimaryColor => AppConfig.Theme.PrimaryColor;
    public static string PrimaryDarkColor => AppConfig.Theme.PrimaryDarkColor;
    public static string HeaderStartColor => AppConfig.Theme.HeaderStartColor;
    public static string HeaderEndColor => AppConfig.Theme.HeaderEndColor;
    public static string PanelBackgroundColor => AppConfig.Theme.PanelBackgroundColor;
    public static string CardBackgroundColor => AppConfig.Theme.CardBackgroundColor;
    public static string SectionBackgroundColor => AppConfig.Theme.SectionBackgroundColor;
    public static string AreaHoverBackgroundColor => AppConfig.Theme.AreaHoverBackgroundColor;
    public static string AreaSelectedBackgroundColor => AppConfig.Theme.AreaSelectedBackgroundColor;
    public static string TextPrimaryColor => AppConfig.Theme.TextPrimaryColor;
    public static string TextSecondaryColor => AppConfig.Theme.TextSecondaryColor;
    public static string TextMutedColor => AppConfig.Theme.TextMutedColor;
    public static string HeaderLightTextColor => AppConfig.Theme.HeaderLightTextColor;
    public static string HeaderSubTextColor => AppConfig.Theme.HeaderSubTextColor;
    public static string StatusBarBackgroundColor => AppConfig.Theme.StatusBarBackgroundColor;

    /// <summary>
    /// These hero, hover, selection, input, border and window-button strings follow the same
    /// pass-through pattern as the block above.
    /// </summary>
    public static string HeroStartColor => AppConfig.Theme.HeroStartColor;
    public static string HeroEndColor => AppConfig.Theme.HeroEndColor;
    public static string HeroAccentColor => AppConfig.Theme.HeroAccentColor;
    public static string HeroRingColor => AppConfig.Theme.HeroRingColor;
    public static string HeroDotColor => AppConfig.Theme.HeroDotColor;
    public static string HeroLabelColor => AppConfig.Theme.HeroLabelColor;
    public static string HoverBackgroundColor => AppConfig.Theme.HoverBackgroundColor;
    public static string SelectedBackgroundColor => AppConfig.Theme.SelectedBackgroundColor;
    public static string PrimaryButtonTextColor => AppConfig.Theme.PrimaryButtonTextColor;
    public static string InputBackgroundColor => AppConfig.Theme.InputBackgroundColor;
    public static string BorderColor => AppConfig.Theme.BorderColor;
    public static string WindowButtonColor => AppConfig.Theme.WindowButtonColor;

    /// <summary>
    /// Each Color property re-parses its string on every access. For example, "#1E88E5" yields
    /// A=255, R=30, G=136, B=229, and "#801E88E5" yields the same RGB with A=128.
    /// </summary>
    public static Color Primary => ToColor(PrimaryColor);
    public static Color PrimaryDark => ToColor(PrimaryDarkColor);
    public static Color HeaderStart => ToColor(HeaderStartColor);
    public static Color HeaderEnd => ToColor(HeaderEndColor);
    public static Color PanelBackground => ToColor(PanelBackgroundColor);
    public static Color CardBackground => ToColor(CardBackgroundColor);
    public static Color SectionBackground => ToColor(SectionBackgroundColor);
    public static Color StatusBarBackground => ToColor(StatusBarBackgroundColor);
    public static Color AreaHoverBackground => ToColor(AreaHoverBackgroundColor);
    public static Color AreaSelectedBackground => ToColor(AreaSelectedBackgroundColor);
    public static Color TextPrimary => ToColor(TextPrimaryColor);
    public static Color TextSecondary => ToColor(TextSecondaryColor);
    public static Color TextMuted => ToColor(TextMutedColor);
    public static Color HeaderLightText => ToColor(HeaderLightTextColor);
    public static Color HeaderSubText => ToColor(HeaderSubTextColor);

    /// <summary>
    /// Same parse-on-read rule as the block above, and the same exception if the configured string
    /// is not a valid colour.
    /// </summary>
    public static Color HeroStart => ToColor(HeroStartColor);
    public static Color HeroEnd => ToColor(HeroEndColor);
    public static Color HeroAccent => ToColor(HeroAccentColor);
    public static Color HeroRing => ToColor(HeroRingColor);
    public static Color HeroDot => ToColor(HeroDotColor);
    public static Color HeroLabel => ToColor(HeroLabelColor);
    public static Color HoverBackground => ToColor(HoverBackgroundColor);
    public static Color SelectedBackground => ToColor(SelectedBackgroundColor);
    public static Color PrimaryButtonText => ToColor(PrimaryButtonTextColor);
    public static Color InputBackground => ToColor(InputBackgroundColor);
    public static Color Border => ToColor(BorderColor);
    public static Color WindowButton => ToColor(WindowButtonColor);

    /// <summary>
    /// Every getter returns a new, unfrozen brush. A caller may change or animate its copy without
    /// affecting other controls, but binding these getters in hot paths allocates one brush per
    /// read.
    /// </summary>
    public static SolidColorBrush PrimaryBrush => new SolidColorBrush(Primary);
    public static SolidColorBrush PrimaryDarkBrush => new SolidColorBrush(PrimaryDark);
    public static SolidColorBrush HeaderLightTextBrush => new SolidColorBrush(HeaderLightText);
    public static SolidColorBrush HeaderSubTextBrush => new SolidColorBrush(HeaderSubText);
    public static SolidColorBrush HeroAccentBrush => new SolidColorBrush(HeroAccent);
    public static SolidColorBrush HeroRingBrush => new SolidColorBrush(HeroRing);
    public static SolidColorBrush HeroDotBrush => new SolidColorBrush(HeroDot);
    public static SolidColorBrush HeroLabelBrush => new SolidColorBrush(HeroLabel);
    public static SolidColorBrush HoverBackgroundBrush => new SolidColorBrush(HoverBackground);
    public static SolidColorBrush SelectedBackgroundBrush => new SolidColorBrush(SelectedBackground);
    public static SolidColorBrush PrimaryButtonTextBrush => new SolidColorBrush(PrimaryButtonText);
    public static SolidColorBrush InputBackgroundBrush => new SolidColorBrush(InputBackground);
    public static SolidColorBrush PanelBackgroundBrush => new SolidColorBrush(PanelBackground);
    public static SolidColorBrush CardBackgroundBrush => new SolidColorBrush(CardBackground);
    public static SolidColorBrush SectionBackgroundBrush => new SolidColorBrush(SectionBackground);
    public static SolidColorBrush StatusBarBackgroundBrush => new SolidColorBrush(StatusBarBackground);
    public static SolidColorBrush AreaHoverBackgroundBrush => new SolidColorBrush(AreaHoverBackground);
    public static SolidColorBrush AreaSelectedBackgroundBrush => new SolidColorBrush(AreaSelectedBackground);
    public static SolidColorBrush TextPrimaryBrush => new SolidColorBrush(TextPrimary);
    public static SolidColorBrush TextSecondaryBrush => new SolidColorBrush(TextSecondary);
    public static SolidColorBrush TextMutedBrush => new SolidColorBrush(TextMuted);
    public static SolidColorBrush BorderBrush => new SolidColorBrush(Border);
    /// <summary>
    /// Brushes exist for most Colors here, but HeaderStart, HeaderEnd, HeroStart and HeroEnd are
    /// exposed only as Color values.
    /// </summary>
    public static SolidColorBrush WindowButtonBrush => new SolidColorBrush(WindowButton);

    /// <summary>
    /// Shared by every Color property above. It accepts any form ColorConverter understands, such
    /// as "#RGB", "#RRGGBB", "#AARRGGBB" or a named colour like "White".
    /// </summary>
    private static Color ToColor(string value)
    {
        // ConvertFromString returns object, so the result is unboxed to Color. An unrecognised
        // string makes the conversion throw rather than fall back to a default colour.
        return (Color)ColorConverter.ConvertFromString(value);
    }
}
