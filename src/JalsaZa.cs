/*
 * Starts a WPF desktop shell for the elroro.net school portal and supplies the helpers around it.
 * App.OnStartup shows a splash, resolves a start URL through StartupResolver, and awaits
 * MainWindow.InitializeAsync while the hidden main window follows branding changes. Only then does
 * it swap the splash for the main window and start background services. The static helpers
 * restrict navigation to https elroro.net hosts and persist state under one LocalApplicationData
 * folder: JSON state, a DPAPI-encrypted cookie vault, a cached logo and a log file. Most writes go
 * to a .tmp file and then move over the target, and most failures are logged through CrashLogger
 * and swallowed.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
namespace JalsaZa.Windows
{
/// <summary>
/// Decides which addresses count as the portal: an absolute https URI whose host is elroro.net or
/// one of its subdomains. The login, logout and dashboard checks add a path substring test on top
/// of that trust rule.
/// </summary>
internal static class ElroroUrlPolicy
	{
		/// <summary>
		/// Used as the fallback start page and as the target of the connectivity probe.
		/// </summary>
		public const string HomeUrl = "https://elroro.net/auth/school_login.php";

		/// <summary>
		/// A string that does not parse as an absolute URI returns false before the scheme or host
		/// is looked at.
		/// </summary>
		public static bool IsTrusted(string value)
		{
			return Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) && IsTrusted(uri);
		}

		public static bool IsTrusted(Uri? uri)
		{
			return uri is not null
				&& string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
				&& IsTrustedHost(uri.IdnHost);
		}

		public static bool IsTrustedHost(string? host)
		{
			if (string.IsNullOrWhiteSpace(host))
				return false;

			// Trailing dots are stripped so the fully qualified form "elroro.net." matches the
			// same rule.
			var normalized = host.Trim().TrimEnd('.').ToLowerInvariant();
			// Requiring the leading dot rejects look-alike hosts such as "evilelroro.net" while
			// still admitting any subdomain of elroro.net.
			return normalized == "elroro.net" || normalized.EndsWith(".elroro.net", StringComparison.Ordinal);
		}

		/// <summary>
		/// The path is matched with Contains and ignores case, so the fragment may sit anywhere in
		/// the path. The query string is not part of AbsolutePath and cannot satisfy the test.
		/// </summary>
		public static bool IsLogin(string? url)
		{
			return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
				&& IsTrusted(uri)
				&& uri.AbsolutePath.Contains("/auth/school_login.php", StringComparison.OrdinalIgnoreCase);
		}

		public static bool IsLogout(string? url)
		{
			return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
				&& IsTrusted(uri)
				&& uri.AbsolutePath.Contains("/auth/school_logout.php", StringComparison.OrdinalIgnoreCase);
		}

		public static bool IsDashboard(string? url)
		{
			return Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)
				&& IsTrusted(uri)
				&& uri.AbsolutePath.Contains("/dashboard/school/", StringComparison.OrdinalIgnoreCase);
		}
	}

/// <summary>
/// Caches the school logo in one file. The source is either a data: URI or a trusted https URL
/// fetched with the portal's WebView2 cookies, and the bytes must decode as a WPF bitmap before
/// they replace the cached file.
/// </summary>
internal static class SchoolBrandingStore
    {
        /// <summary>
        /// A cap of 4,194,304 bytes, checked against the declared Content-Length before the body is
        /// read and against the real byte count afterwards.
        /// </summary>
        private const int MaxLogoBytes = 4 * 1024 * 1024;
        /// <summary>
        /// One shared client is reused for every logo fetch. Its 12-second timeout surfaces as an
        /// OperationCanceledException, which the save method turns into a quiet null.
        /// </summary>
        private static readonly HttpClient Client = new()
        {
            Timeout = TimeSpan.FromSeconds(12),
        };

        /// <summary>
        /// A missing file, a read error or undecodable bytes all give null, so callers only ever
        /// see an image or nothing.
        /// </summary>
        public static ImageSource? LoadSavedLogo()
        {
            try
            {
                return File.Exists(AppPaths.SchoolLogoFile) ? Decode(File.ReadAllBytes(AppPaths.SchoolLogoFile)) : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the decoded image once it has been written to disk, or null when the source is
        /// blank, untrusted, too large, not an image, cancelled or failed. Unexpected failures are
        /// logged.
        /// </summary>
        public static async Task<ImageSource?> SaveFromSourceAsync(CoreWebView2 core, string source, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(source))
                return null;

            try
            {
                byte[] bytes;
                var trimmedSource = source.Trim();
                // Data URIs need no network; the bytes come straight out of the string.
                if (trimmedSource.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
                {
                    bytes = DecodeDataUri(trimmedSource);
                }
                else
                {
                    // Remote sources outside the trust rule are dropped without a log entry.
                    if (!Uri.TryCreate(trimmedSource, UriKind.Absolute, out var uri) || !ElroroUrlPolicy.IsTrusted(uri))
                        return null;

                    using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                    request.Headers.UserAgent.ParseAdd($"JalsaZaWindows/{AppInfo.ProductVersion}");
                    try
                    {
                        // Cookies are copied into a Cookie header so a logo behind the portal
                        // login can still load. For example, cookies a=1 and b=2 become "a=1;
                        // b=2", and cookies without a name are skipped.
                        var cookies = await core.CookieManager.GetCookiesAsync(uri.ToString());
                        var cookieHeader = string.Join("; ", cookies.Where(cookie => !string.IsNullOrWhiteSpace(cookie.Name)).Select(cookie => cookie.Name + "=" + cookie.Value));
                        if (!string.IsNullOrWhiteSpace(cookieHeader))
                            request.Headers.TryAddWithoutValidation("Cookie", cookieHeader);
                    }
                    catch
                    {
                        // Public logos can still load without copying WebView2 cookies.
                    }

                    // Reading headers first lets the length check reject an oversized body before
                    // it is buffered.
                    using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                    if (!response.IsSuccessStatusCode)
                        return null;
                    // Content-Length can be absent, for example with chunked responses; then only
                    // the check after the read applies.
                    if (response.Content.Headers.ContentLength is { } length && length > MaxLogoBytes)
                        return null;

                    bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
                }

                // Also catches a data URI with no comma, which DecodeDataUri turns into an empty
                // array.
                if (bytes.Length == 0 || bytes.Length > MaxLogoBytes)
                    return null;
                // Decoding before writing means a file that is not an image never replaces the
                // previously saved logo.
                var image = Decode(bytes);
                if (image is null)
                    return null;

                AppPaths.Ensure();
                // Writing to .tmp and then moving it over the target replaces the logo file whole;
                // an interrupted write leaves at most the .tmp behind.
                var temporary = AppPaths.SchoolLogoFile + ".tmp";
                await File.WriteAllBytesAsync(temporary, bytes, cancellationToken);
                File.Move(temporary, AppPaths.SchoolLogoFile, overwrite: true);
                return image;
            }
            catch (OperationCanceledException)
            {
                // Covers both the caller's cancellation and the client's timeout; neither is
                // logged.
                return null;
            }
            catch (Exception exception)
            {
                CrashLogger.Warning("SchoolBranding", "School logo could not be saved: " + exception.Message);
                return null;
            }
        }

        public static void ClearSavedLogo()
        {
            try
            {
                if (File.Exists(AppPaths.SchoolLogoFile))
                    File.Delete(AppPaths.SchoolLogoFile);
            }
            catch
            {
                // Logo cleanup is best-effort and must not interrupt logout.
            }
        }

        /// <summary>
        /// Splits at the first comma into metadata and payload. A ";base64" marker means Base64
        /// decoding; otherwise the payload is percent-unescaped and taken as UTF-8 text. For
        /// example, "data:image/png;base64,AAAA" yields three bytes. A missing comma or one at
        /// index 0 gives an empty array, and bad Base64 throws a FormatException that the caller
        /// logs.
        /// </summary>
        private static byte[] DecodeDataUri(string value)
        {
            var comma = value.IndexOf(',');
            if (comma <= 0)
                return [];

            var metadata = value[..comma];
            var data = value[(comma + 1)..];
            return metadata.Contains(";base64", StringComparison.OrdinalIgnoreCase)
                ? Convert.FromBase64String(data)
                : Encoding.UTF8.GetBytes(Uri.UnescapeDataString(data));
        }

        /// <summary>
        /// OnLoad caching reads the whole stream during EndInit, so the stream can be disposed on
        /// return. Freeze makes the image usable from any thread. Anything WPF cannot decode gives
        /// null.
        /// </summary>
        private static ImageSource? Decode(byte[] bytes)
        {
            try
            {
                using var stream = new MemoryStream(bytes, writable: false);
                var image = new BitmapImage();
                image.BeginInit();
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch
            {
                return null;
            }
        }
    }

/// <summary>
/// Custom startup window that remains visible until the school dashboard is actually usable.
/// </summary>
public partial class SplashWindow : Window
{
    /// <summary>
    /// The bar reaches this full width only on "Ready"; the opening animation stops at 330, so the
    /// bar never looks finished early.
    /// </summary>
    private const double ProgressMaximumWidth = 430;

    public SplashWindow()
    {
        InitializeComponent();
        Loaded += SplashWindow_Loaded;
    }

    /// <summary>
    /// Fades the splash in over 220 ms, grows it from 98.8% to full size on each axis over 280 ms,
    /// and eases the bar from 72 to 330 over 4.3 seconds.
    /// </summary>
    private void SplashWindow_Loaded(object sender, RoutedEventArgs e)
    {
        var entrance = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220));
        SplashRoot.BeginAnimation(OpacityProperty, entrance);

        var scaleEntrance = new DoubleAnimation(0.988, 1.0, TimeSpan.FromMilliseconds(280))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        var scaleEntranceY = new DoubleAnimation(0.988, 1.0, TimeSpan.FromMilliseconds(280))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        SplashScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleEntrance);
        SplashScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleEntranceY);

        var progress = new DoubleAnimation(72, 330, TimeSpan.FromMilliseconds(4300))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        ProgressFill.BeginAnimation(WidthProperty, progress);
    }

    public void SetSchoolName(string? schoolName)
    {
        // A null or blank name falls back to "ELRORO"; any other name is trimmed.
        SchoolNameText.Text = string.IsNullOrWhiteSpace(schoolName) ? "ELRORO" : schoolName.Trim();
    }

    public void SetSchoolLogo(ImageSource? image)
    {
        // The splash intentionally uses the simple built-in monitor logomark only.
    }

    /// <summary>
    /// The detail line is replaced only when a non-blank detail is given, so SetStatus("Ready")
    /// keeps the previous detail. "Ready", in any letter case, turns the dot green and runs the bar
    /// to full width; every other status shows a blue dot.
    /// </summary>
    public void SetStatus(string status, string? detail = null)
    {
        StatusText.Text = status;
        if (!string.IsNullOrWhiteSpace(detail))
            DetailText.Text = detail;

        var ready = string.Equals(status, "Ready", StringComparison.OrdinalIgnoreCase);
        StatusDot.Fill = new SolidColorBrush(ready ? Color.FromRgb(20, 190, 110) : Color.FromRgb(42, 100, 246));

        if (ready)
        {
            // The current width is read before the running animation is removed, because removing
            // it reverts Width to its base value. Math.Max(72, …) covers the case where layout has
            // not measured the bar yet and ActualWidth is 0.
            var current = Math.Max(72, ProgressFill.ActualWidth);
            ProgressFill.BeginAnimation(WidthProperty, null);
            var finish = new DoubleAnimation(current, ProgressMaximumWidth, TimeSpan.FromMilliseconds(320))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            };
            ProgressFill.BeginAnimation(WidthProperty, finish);
        }
    }

    /// <summary>
    /// Fades the splash out over 220 ms, then completes the task and closes the window.
    /// </summary>
    public Task CloseAnimatedAsync()
    {
        // RunContinuationsAsynchronously keeps the awaiting code from running inline inside the
        // Completed handler, before Close() is reached.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var animation = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(220));
        animation.Completed += (_, _) =>
        {
            completion.TrySetResult(true);
            Close();
        };
        SplashRoot.BeginAnimation(OpacityProperty, animation);
        return completion.Task;
    }
}

internal static class StartupResolver
{
    public static string Resolve(string[] args)
    {
        foreach (var arg in args)
        {
            if (ElroroUrlPolicy.IsTrusted(arg))
                return arg;
        }

        var stored = AppStateStore.Load().LastTrustedUrl;
        return ElroroUrlPolicy.IsDashboard(stored) ? stored : ElroroUrlPolicy.HomeUrl;
    }
}

/// <summary>
/// The JSON shape of update.json. Missing fields stay as empty strings or false, so ToUpdateInfo
/// rejects them instead of meeting nulls.
/// </summary>
internal sealed class UpdateManifest
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("downloadUrl")] public string DownloadUrl { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("releaseNotes")] public string ReleaseNotes { get; set; } = "";
    [JsonPropertyName("mandatory")] public bool Mandatory { get; set; }
}

/// <summary>
/// The validated form of a manifest, built only by ToUpdateInfo.
/// </summary>
internal sealed record UpdateInfo(Version Version, Uri DownloadUri, string Sha256, string ReleaseNotes, bool Mandatory);

public partial class App : Application
{
    /// <summary>
    /// The crash handlers are registered before anything else so that every later failure reaches
    /// the log. Because this is async void, only the try block below catches exceptions raised
    /// after the first await.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, args) => CrashLogger.Exception("Dispatcher", args.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception exception)
                CrashLogger.Exception("AppDomain", exception);
        };
        TaskScheduler.UnobservedTaskException += (_, args) => CrashLogger.Exception("Task", args.Exception);

        var splash = new SplashWindow();
        // The saved school name shows on the splash before the portal has loaded.
        splash.SetSchoolName(AppStateStore.Load().SchoolName);
        splash.SetSchoolLogo(SchoolBrandingStore.LoadSavedLogo());
        splash.Show();

        try
        {
            var window = new MainWindow();
            // Keeps the splash in step with branding the main window discovers while it
            // initializes. The handler is removed once initialization finishes, so later branding
            // changes no longer reach the splash.
            void FollowBranding()
            {
                splash.SetSchoolName(window.CurrentSchoolName);
                splash.SetSchoolLogo(window.CurrentSchoolLogo);
            }
            window.SchoolBrandingChanged += FollowBranding;

            // WebView2 finishes EnsureCoreWebView2Async only once its window has a handle, so the
            // hidden main window gets one while the splash stays in front.
            new WindowInteropHelper(window).EnsureHandle();
            splash.SetStatus("Connecting", "Opening your school portal...");
            await window.InitializeAsync(StartupResolver.Resolve(e.Args));
            window.SchoolBrandingChanged -= FollowBranding;

            // The main window is shown before the splash fades, and ShutdownMode switches to
            // OnMainWindowClose only after MainWindow is assigned. Closing the splash therefore
            // does not end the app, and background services start only after the splash has gone.
            splash.SetStatus("Ready");
            MainWindow = window;
            window.Show();
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            await splash.CloseAnimatedAsync();
            window.StartBackgroundServices();
        }
        catch (Exception exception)
        {
            // Any startup failure is logged, reported in a message box, and ends the application.
            CrashLogger.Exception("Startup", exception);
            MessageBox.Show(
                "ELRORO could not start. Make sure the Microsoft Edge WebView2 Runtime is installed.\n\n" + exception.Message,
                "ELRORO",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            Shutdown();
        }
    }
}

internal static class AppInfo
{
    public static readonly string ProductVersion = typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
}

internal static class AppPaths
{
    /// <summary>
    /// Every persisted file lives under %LOCALAPPDATA%\ELRORO.
    /// </summary>
    private static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ELRORO");
    public static readonly string WebViewProfile = Path.Combine(Root, "WebView2");
    public static readonly string UpdatesFolder = Path.Combine(Root, "Updates");
    public static readonly string SchoolLogoFile = Path.Combine(Root, "school-logo.img");
    public static readonly string StateFile = Path.Combine(Root, "state.json");
    public static readonly string CookieVaultFile = Path.Combine(Root, "cookies.bin");
    public static readonly string LogFile = Path.Combine(Root, "elroro.log");

    /// <summary>
    /// Creating either subfolder also creates Root, which makes the files kept directly in Root
    /// writable. Calling this again does no harm.
    /// </summary>
    public static void Ensure()
    {
        Directory.CreateDirectory(WebViewProfile);
        Directory.CreateDirectory(UpdatesFolder);
    }
}

/// <summary>
/// Appends one line per entry to the log file, with the lock serializing writers within this
/// process.
/// </summary>
internal static class CrashLogger
{
    private static readonly object Gate = new();

    public static void Info(string category, string message) => Write("INFO", category, message);

    public static void Warning(string category, string message) => Write("WARNING", category, message);

    public static void Exception(string category, Exception exception) => Write("ERROR", category, exception.ToString());

    private static void Write(string level, string category, string message)
    {
        try
        {
            lock (Gate)
            {
                AppPaths.Ensure();
                // Each entry carries a millisecond timestamp with UTC offset, the level in
                // brackets, the category and the message. Exception entries use ToString, so they
                // include the stack trace across several lines.
                File.AppendAllText(AppPaths.LogFile, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [{level}] {category}: {message}{Environment.NewLine}");
            }
        }
        catch
        {
            // Logging runs inside catch blocks, so it must never throw.
        }
    }
}

/// <summary>
/// Persisted as state.json; both values default to empty strings.
/// </summary>
internal sealed class AppState
{
    public string LastTrustedUrl { get; set; } = "";
    public string SchoolName { get; set; } = "";
}

internal static class AppStateStore
{
    // The same prefixes as looksLikePageTitle in MainWindow's school-name page script.
    private static readonly string[] PageTitlePrefixes =
    [
        "لوحة ", "إدارة ", "اعدادات ", "إعدادات ", "الإعدادات ",
        "مالية ", "شئون ", "شؤون ", "قائمة ", "أرشيف ", "الحسابات ",
        "dashboard", "student affairs", "school finance", "general ledger",
        "online education", "academic settings",
    ];

    /// <summary>
    /// A missing file, unreadable file, invalid JSON or a JSON null all yield a fresh, empty state.
    /// </summary>
    public static AppState Load()
    {
        try
        {
            return File.Exists(AppPaths.StateFile)
                ? JsonSerializer.Deserialize<AppState>(File.ReadAllText(AppPaths.StateFile)) ?? new AppState()
                : new AppState();
        }
        catch
        {
            return new AppState();
        }
    }

    /// <summary>
    /// Each save is a full read-modify-write of state.json through Update.
    /// </summary>
    public static void SaveLastUrl(string url) => Update(state => state.LastTrustedUrl = url);

    public static void ClearLastUrl() => Update(state => state.LastTrustedUrl = "");

    public static void SaveSchoolName(string name) => Update(state => state.SchoolName = name);

    /// <summary>
    /// Collapses whitespace runs to single spaces and lowercases before matching. For example, "
    /// Dashboard   Home" becomes "dashboard home" and matches "dashboard", while null becomes ""
    /// and matches nothing. The Arabic prefixes end in a space, so they need a following word.
    /// </summary>
    public static bool LooksLikePageTitle(string? value)
    {
        var normalized = string.Join(" ", (value ?? "").Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
        return PageTitlePrefixes.Any(prefix => normalized.StartsWith(prefix, StringComparison.Ordinal));
    }

    /// <summary>
    /// Loads the current state, applies the change, writes to .tmp and then moves it over
    /// state.json. Failures are logged and never thrown.
    /// </summary>
    private static void Update(Action<AppState> change)
    {
        try
        {
            var state = Load();
            change(state);
            AppPaths.Ensure();
            var temporary = AppPaths.StateFile + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(state));
            File.Move(temporary, AppPaths.StateFile, overwrite: true);
        }
        catch (Exception exception)
        {
            CrashLogger.Warning("AppState", "State could not be saved: " + exception.Message);
        }
    }
}

/// <summary>
/// Keeps the portal's cookies, session cookies included, across restarts; WebView2 itself drops
/// session cookies at exit.
/// </summary>
internal static class CookieVault
{
    /// <summary>
    /// A serializable snapshot of the cookie fields needed to recreate a WebView2 cookie.
    /// </summary>
    private sealed record SavedCookie(
        string Name,
        string Value,
        string Domain,
        string Path,
        DateTime Expires,
        bool IsSession,
        bool IsSecure,
        bool IsHttpOnly,
        CoreWebView2CookieSameSiteKind SameSite);

    /// <summary>
    /// Overwrites the vault with the elroro.net cookies that apply to this URL; the leading dot of
    /// a domain such as ".elroro.net" is stripped before the host check. The JSON is encrypted for
    /// the current Windows user and replaced through a .tmp file.
    /// </summary>
    public static async Task SaveForUriAsync(CoreWebView2 core, string url)
    {
        try
        {
            var cookies = await core.CookieManager.GetCookiesAsync(url);
            var saved = cookies
                .Where(cookie => ElroroUrlPolicy.IsTrustedHost(cookie.Domain.TrimStart('.')))
                .Select(cookie => new SavedCookie(cookie.Name, cookie.Value, cookie.Domain, cookie.Path, cookie.Expires,
                    cookie.IsSession, cookie.IsSecure, cookie.IsHttpOnly, cookie.SameSite))
                .ToArray();
            // CurrentUser scope means only the same Windows account can decrypt the vault. No
            // extra entropy is supplied.
            var protectedBytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(saved), null, DataProtectionScope.CurrentUser);

            AppPaths.Ensure();
            var temporary = AppPaths.CookieVaultFile + ".tmp";
            await File.WriteAllBytesAsync(temporary, protectedBytes);
            File.Move(temporary, AppPaths.CookieVaultFile, overwrite: true);
        }
        catch (Exception exception)
        {
            CrashLogger.Warning("CookieVault", "Cookies could not be saved: " + exception.Message);
        }
    }

    /// <summary>
    /// Decrypts the vault and re-adds each cookie, skipping other domains and persistent cookies
    /// that have already expired. Session cookies get no expiry, so WebView2 keeps them as session
    /// cookies. Any failure, such as a corrupt vault or one encrypted for another account, is
    /// logged and the vault is deleted.
    /// </summary>
    public static async Task RestoreAsync(CoreWebView2 core)
    {
        try
        {
            if (!File.Exists(AppPaths.CookieVaultFile))
                return;

            var json = ProtectedData.Unprotect(await File.ReadAllBytesAsync(AppPaths.CookieVaultFile), null, DataProtectionScope.CurrentUser);
            foreach (var saved in JsonSerializer.Deserialize<SavedCookie[]>(json) ?? [])
            {
                if (!ElroroUrlPolicy.IsTrustedHost(saved.Domain.TrimStart('.'))
                    || (!saved.IsSession && saved.Expires.ToUniversalTime() <= DateTime.UtcNow))
                    continue;

                var cookie = core.CookieManager.CreateCookie(saved.Name, saved.Value, saved.Domain, saved.Path);
                if (!saved.IsSession)
                    cookie.Expires = saved.Expires;
                cookie.IsSecure = saved.IsSecure;
                cookie.IsHttpOnly = saved.IsHttpOnly;
                cookie.SameSite = saved.SameSite;
                core.CookieManager.AddOrUpdateCookie(cookie);
            }
        }
        catch (Exception exception)
        {
            CrashLogger.Warning("CookieVault", "Saved cookies could not be restored: " + exception.Message);
            Clear();
        }
    }

    public static void Clear()
    {
        try
        {
            // File.Delete does not throw when the file is already missing.
            File.Delete(AppPaths.CookieVaultFile);
        }
        catch
        {
            // Cookie cleanup is best-effort and must not interrupt logout.
        }
    }
}

/// <summary>
/// Tells whether the portal server answers at all, using a HEAD request to the login page with an
/// 8-second timeout.
/// </summary>
internal static class ConnectivityService
{
    private static readonly HttpClient Client = new()
    {
        Timeout = TimeSpan.FromSeconds(8),
    };

    /// <summary>
    /// A network failure or the client's own timeout returns false.
    /// </summary>
    public static async Task<bool> CanReachElroroAsync(CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Head, ElroroUrlPolicy.HomeUrl);
        request.Headers.UserAgent.ParseAdd($"JalsaZaWindows/{AppInfo.ProductVersion}");
        try
        {
            // Any HTTP answer, whatever its status, means the server was reached.
            using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            return true;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // The client's own timeout; the caller's cancellation still throws.
            return false;
        }
    }
}

/// <summary>
/// Updates flow through CheckAsync, which builds an UpdateInfo via ToUpdateInfo, then
/// DownloadInstallerAsync, which also verifies the hash, then LaunchInstaller.
/// </summary>
internal static class UpdateService
{
    public const string ManifestUrl = "https://elroro.net/downloads/windows/update.json";

    private static readonly HttpClient Client = new()
    {
        Timeout = TimeSpan.FromMinutes(10),
    };

    /// <summary>
    /// Throws on network errors, on a non-success status and on malformed JSON. It returns null
    /// when the manifest offers no valid newer version.
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync(CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, ManifestUrl);
        request.Headers.UserAgent.ParseAdd($"JalsaZaWindows/{AppInfo.ProductVersion}");
        using var response = await Client.SendAsync(request, cancellationToken);
        response.EnsureSuccessStatusCode();
        var json = await response.Content.ReadAsStringAsync(cancellationToken);
        return ToUpdateInfo(JsonSerializer.Deserialize<UpdateManifest>(json));
    }

    /// <summary>
    /// For example, with ProductVersion "1.2.0" a manifest version of "1.2" is rejected, because
    /// Version(1,2) has Build -1 and compares lower than 1.2.0. A version of "1.3" passes this
    /// step.
    /// </summary>
    internal static UpdateInfo? ToUpdateInfo(UpdateManifest? manifest)
    {
        // Only a newer version, downloaded over https from elroro.net and pinned to a well-formed
        // SHA-256, is offered.
        if (manifest is null
            || !Version.TryParse(manifest.Version, out var version)
            || version <= Version.Parse(AppInfo.ProductVersion)
            || !Uri.TryCreate(manifest.DownloadUrl, UriKind.Absolute, out var downloadUri)
            || !ElroroUrlPolicy.IsTrusted(downloadUri)
            || manifest.Sha256.Length != 64
            || !manifest.Sha256.All(Uri.IsHexDigit))
            return null;

        return new UpdateInfo(version, downloadUri, manifest.Sha256, manifest.ReleaseNotes, manifest.Mandatory);
    }

    public static async Task<string> DownloadInstallerAsync(UpdateInfo update, IProgress<double> progress, CancellationToken cancellationToken)
    {
        AppPaths.Ensure();
        // The file name is the last segment of the decoded URL path with invalid file-name
        // characters turned into '_'. A URL ending in "/" gives an empty name and falls back to
        // "ELRORO-setup.exe".
        var name = string.Concat(Path.GetFileName(update.DownloadUri.LocalPath)
            .Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character));
        var path = Path.Combine(AppPaths.UpdatesFolder, string.IsNullOrWhiteSpace(name) ? "ELRORO-setup.exe" : name);

        using var request = new HttpRequestMessage(HttpMethod.Get, update.DownloadUri);
        request.Headers.UserAgent.ParseAdd($"JalsaZaWindows/{AppInfo.ProductVersion}");
        using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // Progress is reported after each chunk of up to 81,920 bytes as a fraction, but only when
        // Content-Length is known and positive. For example, 40,960 of 81,920 bytes reports 0.5.
        var length = response.Content.Headers.ContentLength;

        // Both streams are closed before VerifySha256 reopens the file; File.Create overwrites an
        // earlier download of the same name.
        await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
        await using (var target = File.Create(path))
        {
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                received += read;
                if (length > 0)
                    progress.Report((double)received / length.Value);
            }
        }

        // A hash mismatch deletes the file and throws, so no path is returned for it.
        VerifySha256(path, update.Sha256);
        return path;
    }

    /// <summary>
    /// The comparison ignores case, so a manifest hash in uppercase hex also matches.
    /// </summary>
    internal static void VerifySha256(string path, string expectedSha256)
    {
        string actual;
        using (var stream = File.OpenRead(path))
            actual = Convert.ToHexStringLower(SHA256.HashData(stream));

        if (string.Equals(actual, expectedSha256, StringComparison.OrdinalIgnoreCase))
            return;

        File.Delete(path);
        throw new InvalidDataException("The downloaded update is damaged or was changed on its way, so it was deleted and not installed.");
    }

    /// <summary>
    /// Opens the file through the Windows shell, as if from Explorer, and returns without waiting
    /// for it.
    /// </summary>
    public static void LaunchInstaller(string path)
    {
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}
}
