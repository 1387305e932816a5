using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Collections.Concurrent;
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
internal static class ElroroUrlPolicy
	{
		public const string HomeUrl = "https://elroro.net/auth/school_login.php";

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

		public static bool IsLogin(string? url)
		{
			// Path matching uses Contains, so the marker may appear anywhere in the path, not only
			// at its start.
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

internal static class SchoolBrandingStore
    {
        private const int MaxLogoBytes = 4 * 1024 * 1024;
        private static readonly HttpClient Client = new()
        {
            Timeout = TimeSpan.FromSeconds(12),
        };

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

        public static async Task<ImageSource?> SaveFromSourceAsync(CoreWebView2 core, string source, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(source))
                return null;

            try
            {
                byte[] bytes;
                var trimmedSource = source.Trim();
                if (trimmedSource.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
                {
                    bytes = DecodeDataUri(trimmedSource);
                }
                else
                {
                    if (!Uri.TryCreate(trimmedSource, UriKind.Absolute, out var uri) || !ElroroUrlPolicy.IsTrusted(uri))
                        return null;

                    using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                    request.Headers.UserAgent.ParseAdd($"JalsaZaWindows/{AppInfo.ProductVersion}");
                    try
                    {
                        // Cookies are copied from WebView2 so logos behind the portal session can
                        // load; this only runs for trusted https hosts.
                        var cookies = await core.CookieManager.GetCookiesAsync(uri.ToString());
                        var cookieHeader = string.Join("; ", cookies.Where(cookie => !string.IsNullOrWhiteSpace(cookie.Name)).Select(cookie => cookie.Name + "=" + cookie.Value));
                        if (!string.IsNullOrWhiteSpace(cookieHeader))
                            request.Headers.TryAddWithoutValidation("Cookie", cookieHeader);
                    }
                    catch
                    {
                        // Public logos can still load without copying WebView2 cookies.
                    }

                    using var response = await Client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                    if (!response.IsSuccessStatusCode)
                        return null;
                    // Rejects early when the server declares an oversize body; the length check
                    // after the read still applies when no length is declared.
                    if (response.Content.Headers.ContentLength is { } length && length > MaxLogoBytes)
                        return null;

                    bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken);
                }

                // Empty or oversize payloads are refused before decoding, whether they came from a
                // data URI or the network.
                if (bytes.Length == 0 || bytes.Length > MaxLogoBytes)
                    return null;
                var image = Decode(bytes);
                if (image is null)
                    return null;

                AppPaths.Ensure();
                // Writing to a temporary file and then moving it over the saved logo means a
                // failed write never leaves a half-written logo in place.
                var temporary = AppPaths.SchoolLogoFile + ".tmp";
                await File.WriteAllBytesAsync(temporary, bytes, cancellationToken);
                File.Move(temporary, AppPaths.SchoolLogoFile, overwrite: true);
                return image;
            }
            catch (OperationCanceledException)
            {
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

        private static byte[] DecodeDataUri(string value)
        {
            var comma = value.IndexOf(',');
            // A comma at index 0 or no comma at all means there is no metadata part, so an empty
            // array is returned and later rejected as empty.
            if (comma <= 0)
                return [];

            var metadata = value[..comma];
            var data = value[(comma + 1)..];
            return metadata.Contains(";base64", StringComparison.OrdinalIgnoreCase)
                ? Convert.FromBase64String(data)
                : Encoding.UTF8.GetBytes(Uri.UnescapeDataString(data));
        }

        private static ImageSource? Decode(byte[] bytes)
        {
            try
            {
                using var stream = new MemoryStream(bytes, writable: false);
                var image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the MemoryStream can be
                // disposed once this method returns.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                image.StreamSource = stream;
                image.EndInit();
                // Freezing lets the image be used from threads other than the one that decoded it.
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
    private const double ProgressMaximumWidth = 430;

    public SplashWindow()
    {
        InitializeComponent();
        Loaded += SplashWindow_Loaded;
    }

    private void SplashWindow_Loaded(object sender, RoutedEventArgs e)
    {
        var entrance = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220));
        SplashRoot.BeginAnimation(OpacityProperty, entrance);

        // X and Y use separate animation instances, each starting from the 0.988 scale set in the
        // XAML.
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

        // The fill eases from 72 to 330 of the 430 track over 4.3 s, leaving the last 100 units
        // for the "Ready" finish.
        var progress = new DoubleAnimation(72, 330, TimeSpan.FromMilliseconds(4300))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        };
        ProgressFill.BeginAnimation(WidthProperty, progress);
    }

    public void SetSchoolName(string? schoolName)
    {
        SchoolNameText.Text = string.IsNullOrWhiteSpace(schoolName) ? "ELRORO" : schoolName.Trim();
    }

    public void SetSchoolLogo(ImageSource? image)
    {
        // The splash intentionally uses the simple built-in monitor logomark only.
    }

    public void SetStatus(string status, string? detail = null)
    {
        StatusText.Text = status;
        // A blank detail keeps the previous detail text rather than clearing it.
        if (!string.IsNullOrWhiteSpace(detail))
            DetailText.Text = detail;

        // Only the exact status "Ready", ignoring case, turns the dot green and completes the bar.
        var ready = string.Equals(status, "Ready", StringComparison.OrdinalIgnoreCase);
        StatusDot.Fill = new SolidColorBrush(ready ? Color.FromRgb(20, 190, 110) : Color.FromRgb(42, 100, 246));

        if (ready)
        {
            // The animated width may still be below the starting 72 before layout runs, so the
            // finish starts from at least 72.
            var current = Math.Max(72, ProgressFill.ActualWidth);
            // Clearing the running animation first lets the finish take over from the current
            // width instead of being overridden by the 4.3 s progress animation.
            ProgressFill.BeginAnimation(WidthProperty, null);
            var finish = new DoubleAnimation(current, ProgressMaximumWidth, TimeSpan.FromMilliseconds(320))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            };
            ProgressFill.BeginAnimation(WidthProperty, finish);
        }
    }

    public Task CloseAnimatedAsync()
    {
        // Continuations run asynchronously so awaiting code does not resume inside the animation
        // callback before Close runs.
        var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var animation = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(220));
        animation.Completed += (_, _) =>
        {
            // The task completes before Close so callers are released even if closing raises.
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
        // The first trusted https argument wins; untrusted arguments are skipped silently.
        foreach (var arg in args)
        {
            if (ElroroUrlPolicy.IsTrusted(arg))
                return arg;
        }

        var stored = AppStateStore.Load().LastTrustedUrl;
        // A stored URL is reused only if it is a trusted dashboard page; login, logout or other
        // stored pages fall back to the sign-in page.
        return ElroroUrlPolicy.IsDashboard(stored) ? stored : ElroroUrlPolicy.HomeUrl;
    }
}

internal sealed class UpdateManifest
{
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("downloadUrl")] public string DownloadUrl { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("releaseNotes")] public string ReleaseNotes { get; set; } = "";
    [JsonPropertyName("mandatory")] public bool Mandatory { get; set; }
}

internal sealed record UpdateInfo(Version Version, Uri DownloadUri, string Sha256, string ReleaseNotes, bool Mandatory);
}
