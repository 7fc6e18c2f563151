/*
 * Supplies process-wide settings for a branded Windows client by combining a fixed table of four
 * brand profiles (names, URLs, logo and icon paths, color themes) with an optional sys.config JSON
 * file read once from the application directory. Static fields initialize in declaration order:
 * the brand table is built first, then the runtime file is loaded, then the active brand is chosen
 * from the loaded brand id, so these fields must keep that textual order. Every public property
 * derives from those objects. Server endpoints are built by appending fixed paths to
 * ServerBaseUrl, which the file can override.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace TorroVio;

public static class AppConfig
{
    private const int DefaultBrandId = 1;
    /// <summary>
    /// Keyed by brand id, and each key must equal the BrandId inside its profile, because lookup
    /// uses the key while AppConfig.BrandId reports the field. Adding a brand also requires
    /// widening the 1 to 4 range check in RuntimeConfig.Load, or a file naming the new id is
    /// discarded.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, BrandProfile> BrandProfiles = new Dictionary<int, BrandProfile>
    {
        [1] = new(
            BrandId: 1,
            BrandName: "鲸鱼代理",
            ServerBaseUrl: "https://whale.proxyvendor.example",
            OfficialWebsiteUrl: "https://www.whaleportal.example",
            CustomerServiceUrl: "https://tb.53kf.com/code/client/YOUR_53KF_CLIENT_ID/3",
            LogoPath: "pack://application:,,,/Resources/jy_logo.png",
            ProductIconPath: "Resources\\app_jy_logo.ico",
            Theme: new(
                PrimaryColor: "#4285F4",
                PrimaryDarkColor: "#2563EB",
                HeaderStartColor: "#1E40AF",
                HeaderEndColor: "#3B82F6",
                PanelBackgroundColor: "#EAF3FF",
                CardBackgroundColor: "#FFFFFF",
                SectionBackgroundColor: "#ffffff",
                StatusBarBackgroundColor: "#c9def9",
                AreaHoverBackgroundColor: "#F3F4F6",
                AreaSelectedBackgroundColor: "#E5E7EB",
                TextPrimaryColor: "#1E293B",
                TextSecondaryColor: "#64748B",
                TextMutedColor: "#94A3B8",
                HeaderLightTextColor: "#4a85ce",
                HeaderSubTextColor: "#93C5FD",
                HeroStartColor: "#4F8DF7",
                HeroEndColor: "#23C4E8",
                HeroAccentColor: "#2563EB",
                HeroRingColor: "#BEEBFF",
                HeroDotColor: "#3B82F6",
                HeroLabelColor: "#E0F2FE",
                HoverBackgroundColor: "#EFF6FF",
                SelectedBackgroundColor: "#DBEAFE",
                PrimaryButtonTextColor: "#FFFFFF",
                InputBackgroundColor: "#FFFFFF",
                BorderColor: "#D6DEEA",
                WindowButtonColor: "#FFFFFF"
            )
        ),
        [2] = new(
            BrandId: 2,
            BrandName: "北辰网络",
            ServerBaseUrl: "https://brand2.proxyvendor.example",
            OfficialWebsiteUrl: "https://www.proxyvendor.example",
            CustomerServiceUrl: "https://tb.53kf.com/code/client/YOUR_53KF_CLIENT_ID/3",
            LogoPath: "pack://application:,,,/Resources/jg_logo.png",
            ProductIconPath: "Resources\\app_jg_logo.ico",
            Theme: new(
                PrimaryColor: "#D9A411",
                PrimaryDarkColor: "#B88400",
                HeaderStartColor: "#151A32",
                HeaderEndColor: "#151A32",
                PanelBackgroundColor: "#111426",
                CardBackgroundColor: "#23234b",
                SectionBackgroundColor: "#282844",
                StatusBarBackgroundColor: "#282844",
                AreaHoverBackgroundColor: "#242440",
                AreaSelectedBackgroundColor: "#30304F",
                TextPrimaryColor: "#FFFFFF",
                TextSecondaryColor: "#BEC3DF",
                TextMutedColor: "#747A9A",
                HeaderLightTextColor: "#F2D34F",
                HeaderSubTextColor: "#D9A411",
                HeroStartColor: "#40486e",
                HeroEndColor: "#40486e",
                HeroAccentColor: "#242440",
                HeroRingColor: "#6FCBFF",
                HeroDotColor: "#D9A411",
                HeroLabelColor: "#DDE5FF",
                HoverBackgroundColor: "#242440",
                SelectedBackgroundColor: "#30304F",
                PrimaryButtonTextColor: "#0B0D18",
                InputBackgroundColor: "#282844",
                BorderColor: "#2b3049",
                WindowButtonColor: "#F2D34F"
            )
        ),
        [3] = new(
            BrandId: 3,
            BrandName: "星河加速",
            ServerBaseUrl: "https://brand3.proxyvendor.example",
            OfficialWebsiteUrl: "https://www.proxyvendor.example",
            CustomerServiceUrl: "https://tb.53kf.com/code/client/YOUR_53KF_CLIENT_ID/3",
            LogoPath: "pack://application:,,,/Resources/fy_logo.png",
            ProductIconPath: "Resources\\app_fy_logo.ico",
            Theme: new(
                PrimaryColor: "#38BDF8",
                PrimaryDarkColor: "#0284C7",
                HeaderStartColor: "#0369A1",
                HeaderEndColor: "#60A5FA",
                PanelBackgroundColor: "#EFF6FF",
                CardBackgroundColor: "#FFFFFF",
                SectionBackgroundColor: "#ffffff",
                StatusBarBackgroundColor: "#c9def9",
                AreaHoverBackgroundColor: "#F0F9FF",
                AreaSelectedBackgroundColor: "#BAE6FD",
                TextPrimaryColor: "#0F2A3D",
                TextSecondaryColor: "#42677D",
                TextMutedColor: "#7CA6BC",
                HeaderLightTextColor: "#306bb8",
                HeaderSubTextColor: "#BAE6FD",
                HeroStartColor: "#4090db",
                HeroEndColor: "#4090db",
                HeroAccentColor: "#0284C7",
                HeroRingColor: "#BFDBFE",
                HeroDotColor: "#38BDF8",
                HeroLabelColor: "#E0F7FF",
                HoverBackgroundColor: "#F0F9FF",
                SelectedBackgroundColor: "#DBEAFE",
                PrimaryButtonTextColor: "#FFFFFF",
                InputBackgroundColor: "#ffffff",
                BorderColor: "#e4effc",
                WindowButtonColor: "#FFFFFF"
            )
        ),
        [4] = new(
            BrandId: 4,
            BrandName: "云帆通道",
            ServerBaseUrl: "https://app.brandfour.example",
            OfficialWebsiteUrl: "https://www.brandfour.example",
            CustomerServiceUrl: "https://work.weixin.qq.com/kfid/YOUR_KFID",
            LogoPath: "pack://application:,,,/Resources/xn_logo.png",
            ProductIconPath: "Resources\\app_xn_logo.ico",
            Theme: new(
                PrimaryColor: "#14B8A6",
                PrimaryDarkColor: "#0F766E",
                HeaderStartColor: "#0E7490",
                HeaderEndColor: "#22D3EE",
                PanelBackgroundColor: "#ECFEFF",
                CardBackgroundColor: "#FFFFFF",
                SectionBackgroundColor: "#E0F7FA",
                StatusBarBackgroundColor: "#E0F7FA",
                AreaHoverBackgroundColor: "#F0FDFA",
                AreaSelectedBackgroundColor: "#A7F3D0",
                TextPrimaryColor: "#0F2F3A",
                TextSecondaryColor: "#3D6670",
                TextMutedColor: "#74A3AD",
                HeaderLightTextColor: "#197e68",
                HeaderSubTextColor: "#99F6E4",
                HeroStartColor: "#0891B2",
                HeroEndColor: "#22D3EE",
                HeroAccentColor: "#0E7490",
                HeroRingColor: "#A5F3FC",
                HeroDotColor: "#14B8A6",
                HeroLabelColor: "#D5FAFF",
                HoverBackgroundColor: "#ECFEFF",
                SelectedBackgroundColor: "#BAE6FD",
                PrimaryButtonTextColor: "#FFFFFF",
                InputBackgroundColor: "#ffffff",
                BorderColor: "#d2dae0",
                WindowButtonColor: "#FFFFFF"
            )
        )
    };

    /// <summary>
    /// Holds the values read from sys.config. Property initializers supply defaults for any key the
    /// file omits, so a file containing only {"brandId": 2} still leaves debug logging on and the
    /// other flags off. Flags are ints, and only the value 1 counts as enabled.
    /// </summary>
    private sealed class RuntimeConfig
    {
        public int BrandId { get; init; } = DefaultBrandId;
        public int EnableTechLog { get; init; }
        public int EnableDebugLog { get; init; } = 1;
        public int EnableNetworkSnapshot { get; init; }
        public string? ServerBaseUrl { get; init; }

        /// <summary>
        /// Never throws: a missing file, an unreadable file, malformed JSON, a literal null
        /// document or any exception during parsing each yields a fresh default instance.
        /// </summary>
        public static RuntimeConfig Load()
        {
            var path = Path.Combine(AppContext.BaseDirectory, "sys.config");
            if (!File.Exists(path))
            {
                return new RuntimeConfig();
            }

            try
            {
                var json = File.ReadAllText(path);
                // Keys match regardless of case, and comments and trailing commas are tolerated,
                // so hand-edited files still parse.
                var options = new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    ReadCommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true
                };
                var parsed = JsonSerializer.Deserialize<RuntimeConfig>(json, options);
                // An out-of-range brand discards the whole file, not just the brand id. For
                // example, {"brandId": 7, "enableTechLog": 1} yields brand 1 with tech logging
                // off.
                return parsed is { BrandId: >= 1 and <= 4 } ? parsed : new RuntimeConfig();
            }
            catch
            {
                return new RuntimeConfig();
            }
        }
    }

    /// <summary>
    /// Must stay after BrandProfiles and before ActiveBrand, because static initializers run top to
    /// bottom. If it came later, BuildActiveBrand would read a null Runtime and the type
    /// initializer would fail. The file is read once per process, so edits take effect only after a
    /// restart.
    /// </summary>
    private static readonly RuntimeConfig Runtime = RuntimeConfig.Load();

    /// <summary>
    /// Compared with == 1, so values such as 2 or -1 turn a flag off rather than on.
    /// </summary>
    public static bool EnableDebugLog => Runtime.EnableDebugLog == 1;
    public static bool EnableTechLog => Runtime.EnableTechLog == 1;
    /// <summary>
    /// Has no separate setting; verbose network logging follows the tech log flag.
    /// </summary>
    public static bool EnableVerboseNetworkLog => EnableTechLog;
    public static bool EnableNetworkSnapshot => Runtime.EnableNetworkSnapshot == 1;

    public static int BrandId => ActiveBrand.BrandId;
    public static string BrandName => ActiveBrand.BrandName;
    public static string LogoPath => ActiveBrand.LogoPath;
    /// <summary>
    /// Builds a new BitmapImage from the absolute pack URI on every read, so callers that want one
    /// shared instance must cache it.
    /// </summary>
    public static System.Windows.Media.ImageSource LogoImageSource =>
        new System.Windows.Media.Imaging.BitmapImage(new Uri(LogoPath, UriKind.Absolute));
    public static string ProductIconPath => ActiveBrand.ProductIconPath;
    public static BrandTheme Theme => ActiveBrand.Theme;

    public const string MainSlogan = "—国内高质量IP代理";
    public const string LoginSlogan = "安全 · 稳定 · 高速";
    public const string MainSubSlogan = "安全 · 高速 · 稳定";
    /// <summary>
    /// A compile-time constant that sys.config cannot override, unlike the logging flags above.
    /// </summary>
    public const bool EnableFileLog = true;

    /// <summary>
    /// Colors are kept as strings in #RRGGBB form and are not parsed or validated here. Letter case
    /// varies between entries.
    /// </summary>
    public sealed record BrandTheme(
        string PrimaryColor,
        string PrimaryDarkColor,
        string HeaderStartColor,
        string HeaderEndColor,
        string PanelBackgroundColor,
        string CardBackgroundColor,
        string SectionBackgroundColor,
        string StatusBarBackgroundColor,
        string AreaHoverBackgroundColor,
        string AreaSelectedBackgroundColor,
        string TextPrimaryColor,
        string TextSecondaryColor,
        string TextMutedColor,
        string HeaderLightTextColor,
        string HeaderSubTextColor,
        string HeroStartColor,
        string HeroEndColor,
        string HeroAccentColor,
        string HeroRingColor,
        string HeroDotColor,
        string HeroLabelColor,
        string HoverBackgroundColor,
        string SelectedBackgroundColor,
        string PrimaryButtonTextColor,
        string InputBackgroundColor,
        string BorderColor,
        string WindowButtonColor
    );

    /// <summary>
    /// An immutable per-brand record. Because the type is private, callers read the individual
    /// AppConfig properties rather than the profile itself.
    /// </summary>
    private sealed record BrandProfile(
        int BrandId,
        string BrandName,
        string ServerBaseUrl,
        string OfficialWebsiteUrl,
        string CustomerServiceUrl,
        string LogoPath,
        string ProductIconPath,
        BrandTheme Theme
    );

    public static string ServerBaseUrl => (string.IsNullOrWhiteSpace(Runtime.ServerBaseUrl) ? ActiveBrand.ServerBaseUrl : Runtime.ServerBaseUrl).TrimEnd('/');
    public static string Version => "2026.1.52";
    public static string VersionDisplay => "v" + Version;
    public static string UserAgent => "TorroVio-PC/" + Version;
    public static string OfficialWebsiteUrl => ActiveBrand.OfficialWebsiteUrl;
    /// <summary>
    /// Brand 1 uses a fixed host that ignores the sys.config override, while the other brands
    /// follow ServerBaseUrl.
    /// </summary>
    public static string ForgotPasswordUrl =>
        BrandId == 1 ? "https://www.whaleportal.example/user/forgot_password.php" : ServerBaseUrl + "/user/forgot_password.php";
    public static string VersionCheckUrl => ServerBaseUrl + "/qqip/win.txt";
    /// <summary>
    /// For brand 1 the manifest also comes from a fixed host, independent of ServerBaseUrl, even
    /// though its version check URL follows the override.
    /// </summary>
    public static string UpdateManifestUrl => (BrandId == 1 ? "https://whales.whaleportal.example" : ServerBaseUrl) + "/qqip/win-update.json";
    public static string BannerJsonUrl => ServerBaseUrl + "/qqip/adv.json";
    public static string IpInfoUrl => ServerBaseUrl + "/qqip/index.php";
    public static string LoginUrl => ServerBaseUrl + "/pc_client/login.php";
    public static string RegisterUrl => ServerBaseUrl + "/api/register.php";
    public static string CaptchaUrl => ServerBaseUrl + "/api/captcha.php";
    public static string CustomerServiceUrl => ActiveBrand.CustomerServiceUrl;

    /// <summary>
    /// Constants are inlined into callers at compile time, so changing a value requires rebuilding
    /// every assembly that reads it.
    /// </summary>
    public const int HttpTimeoutSeconds = 12;
    public const int VersionCheckTimeoutSeconds = 8;
    public const int UpdateDownloadTimeoutSeconds = 180;
    public const int ManualConnectTimeoutSeconds = 60;
    public const int Sk5LatencyProbeConcurrency = 8;
    public const int DefaultReconnectAttempts = 10;
    public const int Sk5HeartbeatIntervalSeconds = 15;
    public const int Sk5PlanCheckIntervalSeconds = 30;
    public const int DefaultDialIntervalSeconds = 30;

    /// <summary>
    /// The base for the Sk5 endpoints below, so a ServerBaseUrl override moves all of them
    /// together.
    /// </summary>
    public static string PcClientBaseUrl => ServerBaseUrl + "/pc_client";

    /// <summary>
    /// The token is percent-encoded as a single query value, so "a b&amp;c" becomes "a%20b%26c" and
    /// spaces or ampersands stay inside the value. Uri.EscapeDataString throws on a null token.
    /// </summary>
    public static string Sk5BuyUrl(string token) =>
        PcClientBaseUrl + "/sk5_buy.php?token=" + Uri.EscapeDataString(token);

    public static string Sk5RenewUrl(string token) =>
        PcClientBaseUrl + "/sk5_renew.php?token=" + Uri.EscapeDataString(token);

    /// <summary>
    /// Uses the same token escaping as the buy and renew URLs, but targets site_login.php.
    /// </summary>
    public static string Sk5RealNameUrl(string token) =>
        PcClientBaseUrl + "/site_login.php?token=" + Uri.EscapeDataString(token);

    public static string Sk5NodesUrl => PcClientBaseUrl + "/sk5_nodes_api.php";
    public static string Sk5ServerApiUrl => PcClientBaseUrl + "/sk5_server_api.php";
    public static string Sk5HeartbeatUrl => PcClientBaseUrl + "/sk5_session_heartbeat.php";
    public static string Sk5CloseUrl => PcClientBaseUrl + "/sk5_session_close.php";
    public static string Sk5UserLimitUrl => PcClientBaseUrl + "/sk5_user_limit_api.php";
    public static string Sk5PlanSummaryUrl => PcClientBaseUrl + "/accounts_detail_api.php";

    /// <summary>
    /// Falls back to brand 1 when the id has no profile. Load already limits ids to 1 through 4, so
    /// the fallback matters only if that range and the dictionary keys drift apart.
    /// </summary>
    private static BrandProfile BuildActiveBrand()
    {
        return BrandProfiles.TryGetValue(Runtime.BrandId, out var brand)
            ? brand
            : BrandProfiles[DefaultBrandId];
    }

    /// <summary>
    /// Resolved once, after Runtime, so the brand cannot change within a running process.
    /// </summary>
    private static readonly BrandProfile ActiveBrand = BuildActiveBrand();
}
