/*
 * Hosts the school web app in a WebView2 control inside a custom-chrome WPF window, keeping in-app
 * navigation to URLs that ElroroUrlPolicy trusts and handing other http/https links to the default
 * browser. Startup calls InitializeAsync to create the profile, configure the browser, restore
 * cookies and make the first navigation, then StartBackgroundServices to start a connectivity
 * timer and a delayed update check that share one cancellation source. Each completed navigation
 * drives the rest. An explicit logout that lands on the login page wipes saved state, dashboard
 * pages are read by injected scripts for a school name and logo, and trusted pages get their
 * cookies saved. Offline and error states share one overlay and retry path. Closing waits for a
 * cookie save and then closes again.
 */
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace JalsaZa.Windows;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set in NavigationStarting when the policy marks the URL as a logout. It is read and reset by
    /// the next completed navigation that lands on a login page, which is the only path that clears
    /// cookies and saved branding.
    /// </summary>
    private bool _explicitLogout;
    /// <summary>
    /// True between EnterFullscreen and ExitFullscreen. Both check it, so repeated fullscreen
    /// events do nothing, and ToggleMaximize does nothing while it is set.
    /// </summary>
    private bool _fullscreen;
    /// <summary>
    /// Window state, style, resize mode and bounds are captured on entering fullscreen and put back
    /// on exit. The bounds are reapplied only when the saved state was Normal.
    /// </summary>
    private WindowState _savedWindowState;
    private WindowStyle _savedWindowStyle;
    private ResizeMode _savedResizeMode;
    private Rect _savedBounds;
    /// <summary>
    /// Target for a retry when the current source is not trusted. InitializeAsync replaces it with
    /// the caller's URL only when the policy trusts that URL.
    /// </summary>
    private string _startupUrl = ElroroUrlPolicy.HomeUrl;
    /// <summary>
    /// Polls every 30 s while connected. ShowOffline shortens this to 5 s and SetConnectedState
    /// restores 30 s, so checks are only frequent while offline.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _connectivityTimer =
        new() { Interval = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Completed by the first NavigationCompleted, with true or false. Later navigations call
    /// TrySetResult, which has no effect once a result is set. RunContinuationsAsynchronously stops
    /// InitializeAsync from resuming inline inside the event handler.
    /// </summary>
    private TaskCompletionSource<bool>? _initialNavigationTcs;

    /// <summary>
    /// Null until StartBackgroundServices runs, and its presence stops the services from starting
    /// twice. Connectivity checks, the update check and the installer download all use its token.
    /// Window_Closing cancels it, disposes it and sets it back to null.
    /// </summary>
    private System.Threading.CancellationTokenSource? _backgroundCts;
    /// <summary>
    /// Reentrancy guard. A timer tick that arrives while an earlier check is still awaiting returns
    /// at once instead of starting an overlapping check.
    /// </summary>
    private bool _connectivityCheckRunning;
    /// <summary>
    /// Set only by ShowOffline and cleared by SetConnectedState and ShowError. It decides whether
    /// Retry checks reachability first and whether a restored connection reloads the page
    /// automatically.
    /// </summary>
    private bool _offlineMode;
    /// <summary>
    /// Blocks a second prompt or a second install while an installer download is running.
    /// </summary>
    private bool _updateInstalling;
    /// <summary>
    /// Set when Window_Closing cancelled the first close to save cookies, so the queued second
    /// Close passes straight through.
    /// </summary>
    private bool _closeAfterCookieSave;
    /// <summary>
    /// Logo URL last handed to the branding store. A dashboard that reports the same URL again
    /// skips the download. An explicit logout resets it.
    /// </summary>
    private string _lastDetectedLogoSource = "";

    /// <summary>
    /// Kept so the update button can show the prompt again after the user declined it once.
    /// </summary>
    private UpdateInfo? _availableUpdate;

    /// <summary>
    /// The logo set in XAML, captured in the constructor. ApplySchoolLogo(null) returns to it.
    /// </summary>
    private ImageSource? _elroroFallbackLogo;
    /// <summary>
    /// Holds either a detected school logo or the fallback. Handlers of SchoolBrandingChanged read
    /// it.
    /// </summary>
    public ImageSource? CurrentSchoolLogo { get; private set; }

    /// <summary>
    /// Raised by ApplySchoolName and ApplySchoolLogo after every change, including a reset to the
    /// default brand.
    /// </summary>
    public event Action? SchoolBrandingChanged;

    /// <summary>
    /// Never blank after ApplySchoolName, which turns blank, generic or title-like names into
    /// "ELRORO".
    /// </summary>
    public string CurrentSchoolName { get; private set; } = "ELRORO";

    public MainWindow()
    {
        // Must run first, because the named XAML elements used below are created here.
        InitializeComponent();
        VersionText.Text = "ELRORO for Windows · v" + AppInfo.ProductVersion;
        _elroroFallbackLogo = SchoolLogoImage.Source;
        // CoreWebView2 does not exist yet, so UpdatePageTitle receives null and the window title
        // becomes just the school name.
        ApplySchoolName("ELRORO");
        ApplySchoolLogo(null);
        // The timer is wired here but not started; StartBackgroundServices starts it.
        _connectivityTimer.Tick += ConnectivityTimer_Tick;
    }

    /// <summary>
    /// Called once at startup. It returns when the first navigation finishes or after 25 seconds,
    /// whichever comes first.
    /// </summary>
    public async Task InitializeAsync(string startUrl)
    {
        // Creates the app's folders before WebView2 places its profile inside them.
        AppPaths.Ensure();
        // Example: a start URL on another domain is replaced by HomeUrl, and that value is also
        // what RetryCurrentNavigation falls back to.
        _startupUrl = ElroroUrlPolicy.IsTrusted(startUrl) ? startUrl : ElroroUrlPolicy.HomeUrl;

        // The user data folder keeps WebView2 cookies, cache and storage under the app's own path.
        var environment = await CoreWebView2Environment.CreateAsync(
            userDataFolder: AppPaths.WebViewProfile);

        // Order matters. CoreWebView2 is null until this await completes, handlers must be
        // attached before any navigation, and cookies are restored before the first request so
        // that request carries the saved session.
        await Browser.EnsureCoreWebView2Async(environment);
        ConfigureBrowser();
        await CookieVault.RestoreAsync(Browser.CoreWebView2);

        // Created before Navigate, so a navigation that completes quickly still finds a task to
        // complete.
        _initialNavigationTcs = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        Navigate(_startupUrl);

        // Startup continues when the initial school navigation is slow; the
        // navigation may still complete later without terminating the process.
        try
        {
            // WaitAsync throws TimeoutException after 25 s. It stops only the wait; the navigation
            // keeps running.
            await _initialNavigationTcs.Task.WaitAsync(TimeSpan.FromSeconds(25));
        }
        catch (TimeoutException)
        {
            CrashLogger.Warning("Startup", "Initial school navigation exceeded 25 seconds; continuing without terminating the app.");
        }
    }

    /// <summary>
    /// Idempotent: a second call returns at once because the cancellation source already exists.
    /// </summary>
    public void StartBackgroundServices()
    {
        if (_backgroundCts is not null) return;

        _backgroundCts = new System.Threading.CancellationTokenSource();
        _connectivityTimer.Start();

        // The first check passes autoReconnect false, so it only updates the indicator and never
        // reloads the page, even if a failed startup navigation left the window offline.
        _ = CheckConnectivityAsync(autoReconnect: false);
        // Not awaited. Both methods catch their own exceptions, so nothing escapes unobserved.
        _ = CheckForUpdatesAsync(_backgroundCts.Token);
    }

    /// <summary>
    /// Runs once, right after CoreWebView2 is created, and is the only place browser settings and
    /// event handlers are attached.
    /// </summary>
    private void ConfigureBrowser()
    {
        var core = Browser.CoreWebView2;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreDevToolsEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = true;
        core.Settings.AreBrowserAcceleratorKeysEnabled = true;
        core.Settings.IsZoomControlEnabled = true;
        // With the built-in error page off, a failed navigation shows only this window's overlay,
        // set up in NavigationCompleted.
        core.Settings.IsBuiltInErrorPageEnabled = false;
        // Appends the app name and version to WebView2's default user agent for every request.
        core.Settings.UserAgent += " JalsaZaWindows/" + AppInfo.ProductVersion;

        core.NavigationStarting += Core_NavigationStarting;
        core.NavigationCompleted += Core_NavigationCompleted;
        // SourceChanged and HistoryChanged both refresh whether Back and Forward are enabled.
        core.SourceChanged += (_, _) => UpdateNavigationButtons();
        core.HistoryChanged += (_, _) => UpdateNavigationButtons();
        core.DocumentTitleChanged += (_, _) => UpdatePageTitle(core.DocumentTitle);

        core.NewWindowRequested += Core_NewWindowRequested;
        core.PermissionRequested += Core_PermissionRequested;
        core.DownloadStarting += Core_DownloadStarting;
        core.ContainsFullScreenElementChanged += Core_ContainsFullScreenElementChanged;
        core.ProcessFailed += Core_ProcessFailed;

        core.ServerCertificateErrorDetected += (_, e) =>
        {
            // Explicitly reject any certificate problem. Never trust invalid TLS.
            e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
        };

        // Only top-level document requests to the apex domain and its subdomains reach
        // Core_WebResourceRequested. Images, scripts and other hosts are not intercepted.
        core.AddWebResourceRequestedFilter("https://elroro.net/*", CoreWebView2WebResourceContext.Document);
        core.AddWebResourceRequestedFilter("https://*.elroro.net/*", CoreWebView2WebResourceContext.Document);
        core.WebResourceRequested += Core_WebResourceRequested;
    }

    /// <summary>
    /// Adds no-cache headers to trusted top-level GET requests so each document load goes back to
    /// the server.
    /// </summary>
    private void Core_WebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        try
        {
            // WebView2 does not expose a public per-navigation cache API.
            // The request cache header is the supported protocol-level
            // mechanism that prevents ELRORO from reusing cached documents
            // from a previous connection. DOM storage and other persistent
            // browser state are intentionally left intact.
            if (!string.Equals(e.Request.Method, "GET", StringComparison.OrdinalIgnoreCase))
                return;

            // The policy is checked again even though the filters already limit the hosts.
            if (!ElroroUrlPolicy.IsTrusted(e.Request.Uri))
                return;

            e.Request.Headers.SetHeader("Cache-Control", "no-cache, max-age=0");
            e.Request.Headers.SetHeader("Pragma", "no-cache");
        }
        catch (Exception ex)
        {
            // A failure is only logged, and the request goes on without the extra headers.
            CrashLogger.Warning("WebView2Cache", $"Unable to set no-cache request headers: {ex.Message}");
        }
    }

    /// <summary>
    /// Sends the DevTools protocol command Network.clearBrowserCache with empty parameters. Errors
    /// are logged and never thrown, so callers can go on to reload.
    /// </summary>
    private async Task ClearBrowserHttpCacheAsync()
    {
        if (Browser.CoreWebView2 is null)
            return;

        try
        {
            await Browser.CoreWebView2.CallDevToolsProtocolMethodAsync("Network.clearBrowserCache", "{}");
        }
        catch (Exception ex)
        {
            CrashLogger.Warning("WebView2Cache", $"Unable to clear browser cache: {ex.Message}");
        }
    }

    /// <summary>
    /// Used by the refresh button, F5, the retry path and render-process recovery. It clears the
    /// HTTP cache and then reloads the current page.
    /// </summary>
    private async Task HardRefreshAsync()
    {
        if (Browser.CoreWebView2 is null)
            return;

        StatusText.Text = "Refreshing...";

        try
        {
            await ClearBrowserHttpCacheAsync();
            // Reload only starts the navigation, so the finally clears "Refreshing..." right away.
            // After that, the navigation handlers set and clear the status text.
            Browser.CoreWebView2.Reload();
        }
        finally
        {
            StatusText.Text = "";
        }
    }

    /// <summary>
    /// Gate for every top-level navigation. A navigation that is not cancelled here loads inside
    /// the app.
    /// </summary>
    private void Core_NavigationStarting(
        object? sender,
        CoreWebView2NavigationStartingEventArgs e)
    {
        // Hides any error or offline overlay as soon as a new navigation begins, including
        // about:blank.
        ErrorOverlay.Visibility = Visibility.Collapsed;

        // Allow only the internal blank document.  It does not execute a
        // network request, cannot navigate to an external origin, and does not
        // affect the ELRORO trust boundary.
        if (string.Equals(e.Uri, "about:blank", StringComparison.OrdinalIgnoreCase))
            return;

        // Relative or malformed URIs are cancelled and are not opened anywhere else.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri))
        {
            e.Cancel = true;
            return;
        }

        if (!ElroroUrlPolicy.IsTrusted(uri))
        {
            e.Cancel = true;

            // Untrusted domains never receive cookies. They may only open in
            // the user's default browser without any ELRORO-managed state.
            OpenExternal(uri);
            return;
        }

        // The flag is set before the page loads and is read when the resulting page completes.
        if (ElroroUrlPolicy.IsLogout(e.Uri))
            _explicitLogout = true;

        // Cleared again in Core_NavigationCompleted, on both success and failure.
        StatusText.Text = "Loading...";
    }

    /// <summary>
    /// An async void event handler. Its awaits let branding detection and the cookie save finish
    /// after the event has returned, so a later navigation can start meanwhile. On success the
    /// order is status, branding, cookie save, then the startup task.
    /// </summary>
    private async void Core_NavigationCompleted(
        object? sender,
        CoreWebView2NavigationCompletedEventArgs e)
    {
        UpdateNavigationButtons();

        if (!e.IsSuccess)
        {
            StatusText.Text = "";
            CrashLogger.Warning("Navigation", $"Navigation failed with status {e.WebErrorStatus}.");

            // Connectivity errors switch to offline mode with 5 s polling. Any other status shows
            // a plain error whose retry reloads directly.
            if (IsConnectivityError(e.WebErrorStatus))
                ShowOffline(BuildNavigationError(e.WebErrorStatus));
            else
                ShowError("Unable to load ELRORO", BuildNavigationError(e.WebErrorStatus));

            // The startup wait also ends on failure; the false result does not stop startup.
            _initialNavigationTcs?.TrySetResult(false);
            return;
        }

        // An empty string stands in when there is no source, and the policy checks below then
        // evaluate that empty string.
        var current = Browser.Source?.ToString() ?? "";
        StatusText.Text = "";
        UpdatePageTitle(Browser.CoreWebView2?.DocumentTitle);
        // A successful load shows the network is reachable, so offline mode and the 30 s interval
        // are restored.
        SetConnectedState();
        ErrorOverlay.Visibility = Visibility.Collapsed;

        // Login pages reached without an explicit logout keep their cookies and branding.
        if (ElroroUrlPolicy.IsLogin(current))
        {
            if (_explicitLogout)
            {
                // A deliberate sign-out always starts from school_login.php.
                // Remove session cookies only then; never delete them on a
                // normal window close or navigation failure.
                _explicitLogout = false;
                // Saved URL, school name, cookies and logo are all cleared. The logo source is
                // reset so the same logo URL downloads again after the next login.
                AppStateStore.ClearLastUrl();
                AppStateStore.SaveSchoolName("");
                CookieVault.Clear();
                ApplySchoolName("ELRORO");
                SchoolBrandingStore.ClearSavedLogo();
                ApplySchoolLogo(null);
                _lastDetectedLogoSource = "";

                try
                {
                    // Removes the same five keys from both local and session storage. The script's
                    // own try ignores pages where storage access throws.
                    await Browser.CoreWebView2.ExecuteScriptAsync(@"(() => {
    try {
        const keys = [
            'school_name',
            'schoolName',
            'elroro_school_name',
            'tenant_name',
            'tenantName'
        ];

        for (const key of keys) {
            localStorage.removeItem(key);
            sessionStorage.removeItem(key);
        }
    } catch (_) {}
})()");
                }
                catch
                {
                    // Silent protection — cookies already cleared and the
                    // next school login must never be blocked by storage.
                }
            }
        }
        else if (ElroroUrlPolicy.IsDashboard(current))
        {
            // Remembers this dashboard URL through AppStateStore.
            AppStateStore.SaveLastUrl(current);

            // Read the actual authenticated school context from the loaded
            // ELRORO page. This is more reliable than the host name because
            // some tenants may be mapped through aliases or renamed.
            var previousSchool = CurrentSchoolName;
            // previousSchool was captured before this await so a change of school can be detected
            // below.
            var detectedSchool = await DetectSchoolNameAsync();

            // A name read from the page wins over one derived from the host.
            if (!string.IsNullOrWhiteSpace(detectedSchool))
            {
                ApplySchoolName(detectedSchool);
                AppStateStore.SaveSchoolName(detectedSchool);
            }
            else
            {
                // Host fallback example: "abc.elroro.net" gives "ABC". It is used only when the
                // page itself yields no acceptable name.
                var hostSchool = GetSchoolNameFromHost(current);
                if (!string.IsNullOrWhiteSpace(hostSchool))
                {
                    ApplySchoolName(hostSchool);
                    AppStateStore.SaveSchoolName(hostSchool);
                }
            }

            // Only the school logo from the verified ELRORO tenant domain can
            // replace the ELRORO identity. Page logos, menu icons and
            // banner images are ignored deliberately.
            var logoSource = await DetectSchoolLogoSourceAsync();
            // Stays null unless a new logo was downloaded and saved on this pass.
            ImageSource? detectedLogo = null;

            // Example: a reload of the same dashboard reports the same URL, so the download is
            // skipped and the current logo stays.
            if (!string.IsNullOrWhiteSpace(logoSource) &&
                !logoSource.Equals(_lastDetectedLogoSource, StringComparison.OrdinalIgnoreCase))
            {
                _lastDetectedLogoSource = logoSource;

                // Caps the logo download at 2.5 s. The using statement disposes the source once
                // the await finishes.
                using var logoTimeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(2.5));
                detectedLogo = await SchoolBrandingStore.SaveFromSourceAsync(
                    Browser.CoreWebView2,
                    logoSource,
                    logoTimeout.Token);

                // A null result leaves the current logo in place.
                if (detectedLogo is not null)
                    ApplySchoolLogo(detectedLogo);
            }

            // When switching between schools, never keep the previous school's
            // logo on the next dashboard if the new page does not provide one.
            if (detectedLogo is null &&
                !string.Equals(previousSchool, CurrentSchoolName, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(previousSchool, "ELRORO", StringComparison.OrdinalIgnoreCase))
            {
                SchoolBrandingStore.ClearSavedLogo();
                ApplySchoolLogo(null);
            }
        }

        // Cookies are saved after every successful trusted navigation, including login pages.
        if (ElroroUrlPolicy.IsTrusted(current))
            await CookieVault.SaveForUriAsync(Browser.CoreWebView2, current);

        _initialNavigationTcs?.TrySetResult(true);
    }

    /// <summary>
    /// Runs a page script that returns the first acceptable candidate from three tiers: direct
    /// meta, data and global values; then CSS selectors; then values next to a "school name" label.
    /// The script rejects candidates that are empty, shorter than 2 or longer than 80 characters,
    /// generic words, or start like a page heading. Any script or parse failure gives "".
    /// </summary>
    private async Task<string> DetectSchoolNameAsync()
    {
        if (Browser.CoreWebView2 is null) return "";

        try
        {
            var json = await Browser.CoreWebView2.ExecuteScriptAsync(@"(() => {
    const normalize = (value) => {
        if (value === null || value === undefined) return '';
        return String(value).replace(/\s+/g, ' ').trim();
    };

    const isGeneric = (value) => {
        const v = normalize(value).toLowerCase();
        if (!v || v.length < 2 || v.length > 80) return true;

        const generic = new Set([
            'elroro', 'elroro schools', 'elroro education',
            'school', 'school portal', 'school dashboard',
            'dashboard', 'admin', 'owner', 'administrator'
        ]);

        return generic.has(v);
    };

    const looksLikePageTitle = (value) => {
        const v = normalize(value).toLowerCase();
        const prefixes = [
            'لوحة ', 'إدارة ', 'اعدادات ', 'إعدادات ', 'الإعدادات ',
            'مالية ', 'شئون ', 'شؤون ', 'قائمة ', 'أرشيف ', 'الحسابات ',
            'dashboard', 'student affairs', 'school finance', 'general ledger',
            'online education', 'academic settings'
        ];
        return prefixes.some(prefix => v.startsWith(prefix));
    };

    const accept = (value) => {
        const v = normalize(value);
        return (isGeneric(v) || looksLikePageTitle(v)) ? '' : v;
    };

    // The currently loaded authenticated page is authoritative.
    // Never allow an old tenant name from browser storage to win.
    const directCandidates = [];

    try {
        directCandidates.push(
            document.querySelector('meta[name=""school-name""]')?.content,
            document.documentElement?.dataset?.schoolName,
            document.body?.dataset?.schoolName,
            document.querySelector('.erp-topbar-title h1')?.textContent,
            window.ELRORO_SCHOOL_NAME,
            window.SCHOOL_NAME,
            window.schoolName,
            window.tenantName,
            document.querySelector('meta[name=""tenant-name""]')?.content
        );
    } catch (_) {}

    for (const candidate of directCandidates) {
        const accepted = accept(candidate);
        if (accepted) return accepted;
    }

    const selectors = [
        '[data-school-name]',
        '.erp-topbar-title h1',
        '#schoolName', '#school-name',
        '.school-name', '.school_name',
        '.tenant-name', '.tenant_name',
        '.organization-name', '.organisation-name',
        '[class*=""school-name""]', '[id*=""school-name""]',
        '[class*=""tenant-name""]', '[id*=""tenant-name""]'
    ];

    for (const selector of selectors) {
        for (const el of document.querySelectorAll(selector)) {
            const accepted = accept(el.getAttribute('data-school-name') || el.textContent);
            if (accepted) return accepted;
        }
    }

    // Handle forms/cards that render a label beside the school name.
    const schoolLabels = new Set(['school', 'school name', 'اسم المدرسة', 'المدرسة']);
    for (const el of document.querySelectorAll('label,span,div,small,strong')) {
        const label = normalize(el.textContent).toLowerCase();
        if (!schoolLabels.has(label)) continue;

        const nearby = [
            el.nextElementSibling,
            el.parentElement?.querySelector('[data-value]'),
            el.parentElement?.querySelector('strong'),
            el.parentElement?.querySelector('.value')
        ];

        for (const candidateEl of nearby) {
            const accepted = accept(candidateEl?.getAttribute?.('data-value') || candidateEl?.textContent);
            if (accepted) return accepted;
        }
    }

    return '';
})()");
            // ExecuteScriptAsync returns JSON, so a result like "\"ABC\"" becomes ABC and "null"
            // becomes "". Whitespace is then collapsed, e.g. "  Al   Noor " becomes "Al Noor".
            return NormalizeSchoolName(System.Text.Json.JsonSerializer.Deserialize<string>(json) ?? "");
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Runs a page script that returns the first logo from globals, data attributes and meta tags,
    /// then from a list of image selectors. Relative sources are resolved against document.baseURI,
    /// and data:image URIs pass through as they are. Candidates whose alt text or file name matches
    /// ELRORO brand patterns are skipped. Any failure gives "".
    /// </summary>
    private async Task<string> DetectSchoolLogoSourceAsync()
    {
        if (Browser.CoreWebView2 is null) return "";

        try
        {
            var json = await Browser.CoreWebView2.ExecuteScriptAsync(@"(() => {
    const clean = (value) => value === null || value === undefined
        ? ''
        : String(value).trim();

    const absolute = (value) => {
        const v = clean(value);
        if (!v) return '';
        if (v.startsWith('data:image/')) return v;
        try { return new URL(v, document.baseURI).href; } catch (_) { return ''; }
    };

    const isElroroBrand = (src, alt = '') => {
        const s = clean(src).toLowerCase();
        const a = clean(alt).toLowerCase();
        return a === 'elroro'
            || a === 'elroro schools'
            || s.includes('elroro-logo')
            || s.includes('elroro_logo')
            || s.includes('logo-elroro')
            || s.includes('/elroro.ico');
    };

    const direct = [];
    try {
        direct.push(
            window.ELRORO_SCHOOL_LOGO,
            window.SCHOOL_LOGO,
            window.SCHOOL_LOGO_URL,
            window.schoolLogo,
            window.schoolLogoUrl,
            window.tenantLogo,
            document.documentElement?.dataset?.schoolLogo,
            document.body?.dataset?.schoolLogo,
            document.querySelector('meta[name=""school-logo""]')?.content,
            document.querySelector('meta[name=""tenant-logo""]')?.content
        );
    } catch (_) {}

    for (const candidate of direct) {
        const src = absolute(candidate);
        if (src && !isElroroBrand(src)) return src;
    }

    const selectors = [
        'img[data-school-logo]',
        'img.erp-topbar-logo',
        '[data-school-logo] img',
        '#schoolLogo', '#school-logo',
        'img.school-logo', '.school-logo img',
        'img.school_logo', '.school_logo img',
        'img.tenant-logo', '.tenant-logo img',
        'img.tenant_logo', '.tenant_logo img',
        'img.organization-logo', '.organization-logo img',
        'img.organisation-logo', '.organisation-logo img',
        '.school-brand img', '.school_identity img',
        '.school-header img.logo', '.school-profile img.logo'
    ];

    for (const selector of selectors) {
        for (const el of document.querySelectorAll(selector)) {
            const src = absolute(
                el.getAttribute?.('data-school-logo') ||
                el.currentSrc ||
                el.src ||
                el.getAttribute?.('src')
            );
            const alt = el.getAttribute?.('alt') || '';
            if (src && !isElroroBrand(src, alt)) return src;
        }
    }

    return '';
})()");
            // A JSON null result becomes an empty string.
            return System.Text.Json.JsonSerializer.Deserialize<string>(json)?.Trim() ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Example: null becomes "", which counts as generic, so the name becomes "ELRORO". "School
    /// Portal" also becomes "ELRORO". "Al Noor" is kept as it is.
    /// </summary>
    private void ApplySchoolName(string? schoolName)
    {
        var normalized = NormalizeSchoolName(schoolName);

        // AppStateStore.LooksLikePageTitle is a second filter, on top of the script's own
        // filtering.
        if (IsGenericSchoolName(normalized) || AppStateStore.LooksLikePageTitle(normalized))
            normalized = "ELRORO";

        CurrentSchoolName = string.IsNullOrWhiteSpace(normalized)
            ? "ELRORO"
            : normalized;

        SchoolNameText.Text = CurrentSchoolName;
        // The window title embeds the school name, so it is rebuilt whenever the name changes.
        UpdatePageTitle(Browser?.CoreWebView2?.DocumentTitle);
        SchoolBrandingChanged?.Invoke();
    }

    /// <summary>
    /// Example: school "ABC" and document title "Students | ELRORO" give the toolbar "Students" and
    /// the window title "ABC — Students". A title made only of the brand leaves the window title as
    /// just "ABC".
    /// </summary>
    private void UpdatePageTitle(string? documentTitle)
    {
        var cleaned = CleanPageTitle(documentTitle);
        PageTitleText.Text = cleaned;
        Title = string.IsNullOrWhiteSpace(cleaned)
            ? CurrentSchoolName
            : $"{CurrentSchoolName} — {cleaned}";
    }

    private static string CleanPageTitle(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "";

        // Example: "Students  |  ELRORO" collapses whitespace, splits on "|", drops the brand
        // part and gives "Students". A title that is only the brand gives "".
        var parts = string.Join(" ", value.Split(
                Array.Empty<char>(),
                StringSplitOptions.RemoveEmptyEntries
            ))
            .Trim()
            .Split(new[] { "|", "—", "–" }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(p => !IsElroroBrandTitle(p))
            .ToArray();

        // Remaining parts are joined with an em dash, e.g. "Fees | Reports | ELRORO" gives "Fees —
        // Reports".
        return parts.Length == 0 ? "" : string.Join(" — ", parts);
    }

    /// <summary>
    /// Blank parts count as brand and are dropped. The match is exact after trimming and
    /// lowercasing, so "ELRORO Schools" matches but "ELRORO Portal" does not.
    /// </summary>
    private static bool IsElroroBrandTitle(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return true;

        return value.Trim().ToLowerInvariant() switch
        {
            "elroro" => true,
            "elroro schools" => true,
            "elroro school" => true,
            "elroro education" => true,
            _ => false
        };
    }

    /// <summary>
    /// Null selects the XAML fallback logo.
    /// </summary>
    private void ApplySchoolLogo(ImageSource? image)
    {
        CurrentSchoolLogo = image ?? _elroroFallbackLogo;

        // If both the image and the fallback are null, the image already shown stays.
        if (CurrentSchoolLogo is not null)
            SchoolLogoImage.Source = CurrentSchoolLogo;

        SchoolBrandingChanged?.Invoke();
    }

    /// <summary>
    /// Collapses every run of whitespace to one space, then cuts the result to 80 characters and
    /// trims any space left at the cut.
    /// </summary>
    private static string NormalizeSchoolName(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "";

        var normalized = string.Join(" ", value.Split(
                Array.Empty<char>(),
                StringSplitOptions.RemoveEmptyEntries
            ))
            .Trim();

        return normalized.Length > 80
            ? normalized[..80].Trim()
            : normalized;
    }

    /// <summary>
    /// Exact, case-insensitive match on a short list after trimming. Blank values count as generic.
    /// </summary>
    private static bool IsGenericSchoolName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return true;

        return value.Trim().ToLowerInvariant() switch
        {
            "elroro" => true,
            "elroro schools" => true,
            "elroro education" => true,
            "school" => true,
            "school portal" => true,
            "school dashboard" => true,
            _ => false
        };
    }

    private static string GetSchoolNameFromHost(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return "";

        // IdnHost gives the ASCII (punycode) form of internationalised host names, so the suffix
        // comparison is plain ASCII.
        var host = uri.IdnHost.ToLowerInvariant();
        // The bare apex "elroro.net" does not end with ".elroro.net", so it returns "".
        if (!host.EndsWith(".elroro.net", StringComparison.Ordinal))
            return "";

        // Removes the ".elroro.net" suffix, so "abc.elroro.net" leaves "abc".
        var sub = host[..^".elroro.net".Length];
        if (string.IsNullOrWhiteSpace(sub) || sub.Contains('.') || sub is "www" or "erp" or "ac")
            return "";

        return sub.ToUpperInvariant();
    }

    /// <summary>
    /// Decides where pop-up requests go: the default WebView2 pop-up, the main view, or the
    /// external browser.
    /// </summary>
    private void Core_NewWindowRequested(
        object? sender,
        CoreWebView2NewWindowRequestedEventArgs e)
    {
        // An empty URI leaves Handled false, so WebView2 applies its default pop-up handling.
        if (string.IsNullOrWhiteSpace(e.Uri))
            return;

        // Blank placeholder windows are allowed so pages can open and fill
        // their own popup documents inside WebView2.
        if (e.Uri.StartsWith("about:blank", StringComparison.OrdinalIgnoreCase))
        {
            CrashLogger.Info("Popup", "Allowing internal about:blank popup for WebView2.");
            return;
        }

        // Marking the request handled suppresses WebView2's own pop-up for every URL below.
        e.Handled = true;

        if (ElroroUrlPolicy.IsTrusted(e.Uri))
        {
            // A trusted pop-up replaces the current page in the main view instead of opening a
            // window.
            Navigate(e.Uri);
            return;
        }

        // External links open outside WebView2. Attackers cannot use popups
        // to leak ELRORO session cookies to third-party domains.
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri))
            OpenExternal(uri);
    }

    private void Core_PermissionRequested(
        object? sender,
        CoreWebView2PermissionRequestedEventArgs e)
    {
        // Permissions are denied for third-party content. Only official
        // ELRORO origins may continue to a user prompt, and only for the
        // microphone or camera.
        if (!ElroroUrlPolicy.IsTrusted(e.Uri))
        {
            e.State = CoreWebView2PermissionState.Deny;
            return;
        }

        // Only microphone and camera map to a name. Every other kind, such as location or
        // notifications, maps to "" and is denied below.
        var permission = e.PermissionKind switch
        {
            CoreWebView2PermissionKind.Microphone => "microphone",
            CoreWebView2PermissionKind.Camera => "camera",
            _ => ""
        };

        if (string.IsNullOrWhiteSpace(permission))
        {
            e.State = CoreWebView2PermissionState.Deny;
            return;
        }

        // The modal box blocks the UI thread until the user answers, and the answer is applied to
        // this request.
        var result = MessageBox.Show(
            $"ELRORO wants to use your {permission}. Allow access?",
            "ELRORO Permissions",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        e.State = result == MessageBoxResult.Yes
            ? CoreWebView2PermissionState.Allow
            : CoreWebView2PermissionState.Deny;

        // The decision is not stored in the profile, so the user is asked again on the next
        // request.
        e.SavesInProfile = false;
    }

    /// <summary>
    /// Redirects every download into the user's Downloads folder under a sanitized, unique name
    /// before WebView2 writes the file.
    /// </summary>
    private void Core_DownloadStarting(
        object? sender,
        CoreWebView2DownloadStartingEventArgs e)
    {
        try
        {
            var downloads = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Downloads");

            // Does nothing if the folder already exists.
            System.IO.Directory.CreateDirectory(downloads);

            // The name comes first from WebView2's suggested path, then from the URL's last path
            // segment; e.g. ".../files/report.pdf?id=3" gives "report.pdf".
            var suggested = System.IO.Path.GetFileName(e.ResultFilePath);
            if (string.IsNullOrWhiteSpace(suggested))
                suggested = Uri.TryCreate(e.DownloadOperation.Uri, UriKind.Absolute, out var parsed)
                    ? System.IO.Path.GetFileName(parsed.LocalPath)
                    : "ELRORO-download";

            // A URL ending in "/" yields an empty file name, which gets the default name here.
            if (string.IsNullOrWhiteSpace(suggested))
                suggested = "ELRORO-download";

            suggested = SanitizeFileName(suggested);
            // A name that already exists gets a counter, e.g. "report (2).pdf".
            var target = GetUniquePath(downloads, suggested);

            // Downloads go straight to the user's Downloads folder without a
            // prompt. The actual transfer remains managed by WebView2 itself.
            e.ResultFilePath = target;
            StatusText.Text = "Downloading " + System.IO.Path.GetFileName(target) + "...";

            // Dispatcher.Invoke runs the status update on the window's thread. States other than
            // Completed and Interrupted leave the "Downloading..." text as it is.
            e.DownloadOperation.StateChanged += (_, _) =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (e.DownloadOperation.State == CoreWebView2DownloadState.Completed)
                        StatusText.Text = "Downloaded " + System.IO.Path.GetFileName(target);
                    else if (e.DownloadOperation.State == CoreWebView2DownloadState.Interrupted)
                        StatusText.Text = "Download interrupted";
                });
            };
        }
        catch
        {
            // If this fails before ResultFilePath is assigned, WebView2 keeps its own target path.
            StatusText.Text = "Unable to prepare download";
        }
    }

    /// <summary>
    /// Follows page-requested fullscreen, such as a video player, by hiding or restoring the window
    /// chrome.
    /// </summary>
    private void Core_ContainsFullScreenElementChanged(object? sender, object e)
    {
        if (Browser.CoreWebView2.ContainsFullScreenElement)
            EnterFullscreen();
        else
            ExitFullscreen();
    }

    private void Core_ProcessFailed(
        object? sender,
        CoreWebView2ProcessFailedEventArgs e)
    {
        CrashLogger.Warning("WebView2", $"Process failure: {e.ProcessFailedKind}.");

        // Recovery is queued on the dispatcher. Render process exits get a hard refresh; other
        // failure kinds, or a refresh that throws, show the error overlay.
        Dispatcher.InvokeAsync(async () =>
        {
            StatusText.Text = "";

            try
            {
                // Render process failures are page-level failures: the WPF
                // window and WebView2 user-data profile are still valid.
                // Reload without deleting ELRORO cookies or local data.
                if (e.ProcessFailedKind is
                    CoreWebView2ProcessFailedKind.RenderProcessExited or
                    CoreWebView2ProcessFailedKind.FrameRenderProcessExited)
                {
                    // A successful refresh returns before the error overlay is shown.
                    await HardRefreshAsync();
                    return;
                }
            }
            catch (Exception ex)
            {
                CrashLogger.Exception("WebView2Recovery", ex);
            }

            ShowError(
                "Browser recovery required",
                "WebView2 encountered a rendering problem. Select Try Again.");
        });
    }

    /// <summary>
    /// An async void timer handler; CheckConnectivityAsync catches its own exceptions.
    /// </summary>
    private async void ConnectivityTimer_Tick(object? sender, EventArgs e)
    {
        await CheckConnectivityAsync(autoReconnect: true);
    }

    private async Task CheckConnectivityAsync(bool autoReconnect)
    {
        // Guard against a tick overlapping a check that is still running.
        if (_connectivityCheckRunning) return;

        // Before StartBackgroundServices and after closing, no source exists and the token is
        // None.
        var token = _backgroundCts?.Token ?? System.Threading.CancellationToken.None;
        if (token.IsCancellationRequested) return;

        _connectivityCheckRunning = true;

        try
        {
            // Captured before the await so an offline-to-online change can be detected.
            var wasOffline = _offlineMode;
            var reachable = await ConnectivityService.CanReachElroroAsync(token);

            if (!reachable)
            {
                // The return still runs the finally, which releases the guard.
                ShowOffline("ELRORO cannot reach the network right now.");
                return;
            }

            SetConnectedState();

            // When the internet returns, automatically restore the page even if
            // Windows does not generate a visible user action. The small delay
            // gives the school network a moment to stabilize after adapters
            // reconnect or DHCP/VPN routes are restored.
            if (wasOffline && autoReconnect && Browser.CoreWebView2 is not null)
            {
                SetReconnectingState();
                ErrorTitleText.Text = "Connection restored";
                ErrorMessageText.Text = "Reconnecting to your school automatically...";
                RetryButton.Visibility = Visibility.Collapsed;
                ErrorOverlay.Visibility = Visibility.Visible;

                // Closing the window cancels this delay with OperationCanceledException, so no
                // reload follows.
                await Task.Delay(350, token);
                RetryCurrentNavigation();
            }
        }
        catch (OperationCanceledException)
        {
            // Window is closing.
        }
        catch (Exception ex)
        {
            CrashLogger.Warning("Connectivity", "Connectivity check failed: " + ex.Message);
        }
        finally
        {
            _connectivityCheckRunning = false;
        }
    }

    /// <summary>
    /// Restores the connected indicator and 30 s polling. It does not hide the overlay.
    /// </summary>
    private void SetConnectedState()
    {
        _offlineMode = false;
        _connectivityTimer.Interval = TimeSpan.FromSeconds(30);

        ConnectionDot.Fill = new SolidColorBrush(Color.FromRgb(0x20, 0xB2, 0x6B));
        ConnectionText.Text = "Connected";
        ConnectionText.Foreground = new SolidColorBrush(Color.FromRgb(0x66, 0x73, 0x86));
        // Shows Retry again after the automatic-reconnect message hid it.
        RetryButton.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Changes only the indicator. Offline mode and the 5 s interval are left as they are, so a
    /// failed check keeps polling quickly.
    /// </summary>
    private void SetReconnectingState()
    {
        ConnectionDot.Fill = new SolidColorBrush(Color.FromRgb(0xE5, 0xA1, 0x00));
        ConnectionText.Text = "Reconnecting";
        ConnectionText.Foreground = new SolidColorBrush(Color.FromRgb(0x8F, 0x69, 0x00));
    }

    /// <summary>
    /// Enters offline mode: polling switches to every 5 s and the overlay stays until a navigation
    /// starts or a retry hides it.
    /// </summary>
    private void ShowOffline(string? detail = null)
    {
        _offlineMode = true;
        _connectivityTimer.Interval = TimeSpan.FromSeconds(5);

        ConnectionDot.Fill = new SolidColorBrush(Color.FromRgb(0xD6, 0x48, 0x48));
        ConnectionText.Text = "Offline";
        ConnectionText.Foreground = new SolidColorBrush(Color.FromRgb(0xB1, 0x3D, 0x3D));

        ErrorTitleText.Text = "No Internet Connection";
        // With a detail, the text reads the detail followed by the reconnect sentence.
        ErrorMessageText.Text =
            string.IsNullOrWhiteSpace(detail)
                ? "Check your connection. ELRORO will reconnect automatically when the network is available."
                : detail + " ELRORO will reconnect automatically when the network is available.";

        RetryButton.Content = "Retry Now";
        RetryButton.Visibility = Visibility.Visible;
        ErrorOverlay.Visibility = Visibility.Visible;
        ErrorOverlay.BringIntoView();
    }

    /// <summary>
    /// Clears offline mode, so Retry reloads directly without a reachability check. The poll
    /// interval is left unchanged.
    /// </summary>
    private void ShowError(string title, string message)
    {
        _offlineMode = false;

        ErrorTitleText.Text = title;
        ErrorMessageText.Text = message;
        RetryButton.Content = "Try Again";
        RetryButton.Visibility = Visibility.Visible;
        ErrorOverlay.Visibility = Visibility.Visible;
        ErrorOverlay.BringIntoView();
    }

    /// <summary>
    /// Compares enum names as strings. Any status not listed, including certificate errors, is
    /// treated as a plain error.
    /// </summary>
    private static bool IsConnectivityError(CoreWebView2WebErrorStatus status)
    {
        return status.ToString() switch
        {
            "HostNameNotResolved" => true,
            "Timeout" => true,
            "Disconnected" => true,
            "CannotConnect" => true,
            "ServerUnreachable" => true,
            "ConnectionAborted" => true,
            "ConnectionReset" => true,
            _ => false
        };
    }

    /// <summary>
    /// Best-effort update check. When an update is found it shows the update button and then the
    /// prompt.
    /// </summary>
    private async Task CheckForUpdatesAsync(System.Threading.CancellationToken cancellationToken)
    {
        try
        {
            // Closing the window during this 2.5 s wait ends the method through the
            // OperationCanceledException catch.
            await Task.Delay(TimeSpan.FromSeconds(2.5), cancellationToken);

            var update = await UpdateService.CheckAsync(cancellationToken);

            // A null result means no update is available.
            if (update is null || cancellationToken.IsCancellationRequested)
                return;

            _availableUpdate = update;
            UpdateButton.Content = $"Update {update.Version}";
            UpdateButton.Visibility = Visibility.Visible;
            CrashLogger.Info("Update", $"Version {update.Version} is available.");

            await PromptForUpdateAsync(update);
        }
        catch (OperationCanceledException)
        {
            // Normal during application shutdown.
        }
        catch (Exception ex)
        {
            // Updating is best-effort. A temporary CDN, DNS, or signature issue
            // must never interrupt the school's workflow.
            CrashLogger.Warning("Update", "Background update check failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Shows a Yes/No box. Yes goes straight to the installer download.
    /// </summary>
    private async Task PromptForUpdateAsync(UpdateInfo update)
    {
        // Skipped while an install is running or while the window is not visible. The update
        // button can show it again later.
        if (_updateInstalling || !IsVisible)
            return;

        var notesPreview = string.IsNullOrWhiteSpace(update.ReleaseNotes)
            ? ""
            : "\n\nWhat's new:\n" + update.ReleaseNotes;

        // The mandatory flag changes only the text and caption; No is still accepted.
        var mandatory = update.Mandatory
            ? "\n\nThis update is marked as required."
            : "";

        var choice = MessageBox.Show(
            this,
            $"ELRORO {update.Version} is available.\n\n" +
            "Install the update now?" +
            mandatory +
            notesPreview,
            update.Mandatory ? "ELRORO Required Update" : "ELRORO Update",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information);

        if (choice == MessageBoxResult.Yes)
            await InstallAvailableUpdateAsync(update);
    }

    /// <summary>
    /// Downloads the installer with progress, launches it and shuts the app down. On any failure
    /// the button label is restored.
    /// </summary>
    private async Task InstallAvailableUpdateAsync(UpdateInfo update)
    {
        if (_updateInstalling)
            return;

        _updateInstalling = true;
        UpdateButton.IsEnabled = false;

        try
        {
            // Created on the UI thread, so its callbacks run there and can update controls. The
            // value is treated as a fraction: 0.426 shows 43%.
            var progress = new Progress<double>(value =>
            {
                var percentage = (int)Math.Round(value * 100);
                UpdateButton.Content = $"Downloading {percentage}%";
                StatusText.Text = $"Downloading ELRORO {update.Version}... {percentage}%";
            });

            // After closing has cancelled and cleared the source, this falls back to
            // CancellationToken.None.
            var cancellationToken = _backgroundCts?.Token ?? System.Threading.CancellationToken.None;
            var installerPath = await UpdateService.DownloadInstallerAsync(
                update,
                progress,
                cancellationToken);

            UpdateButton.Content = "Installing...";
            StatusText.Text = "Starting ELRORO update...";

            CrashLogger.Info("Update", $"Launching verified installer for version {update.Version}.");
            UpdateService.LaunchInstaller(installerPath);

            // The app exits right after launching the installer. The finally below still runs,
            // because Shutdown returns to this method.
            Application.Current.Shutdown();
        }
        catch (OperationCanceledException)
        {
            // A cancelled download restores the button so the update can be started again.
            UpdateButton.Content = $"Update {update.Version}";
            StatusText.Text = "Update canceled";
        }
        catch (Exception ex)
        {
            CrashLogger.Exception("UpdateInstall", ex);
            UpdateButton.Content = $"Update {update.Version}";
            StatusText.Text = "Update failed";

            MessageBox.Show(
                this,
                "The update could not be installed. ELRORO will continue to work normally.\n\n" + ex.Message,
                "ELRORO Update",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
        finally
        {
            _updateInstalling = false;
            UpdateButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Precondition: CoreWebView2 must exist. A null or untrusted URL is replaced by HomeUrl, e.g.
    /// Navigate(null) loads the home page.
    /// </summary>
    private void Navigate(string? url)
    {
        if (!ElroroUrlPolicy.IsTrusted(url))
            url = ElroroUrlPolicy.HomeUrl;

        Browser.CoreWebView2.Navigate(url);
    }

    private void UpdateNavigationButtons()
    {
        if (Browser.CoreWebView2 is null) return;
        BackButton.IsEnabled = Browser.CoreWebView2.CanGoBack;
        ForwardButton.IsEnabled = Browser.CoreWebView2.CanGoForward;
    }

    /// <summary>
    /// Only four statuses get specific text. Others, such as ConnectionReset, get the general
    /// message even though IsConnectivityError treats them as offline.
    /// </summary>
    private static string BuildNavigationError(CoreWebView2WebErrorStatus status)
        => status switch
        {
            CoreWebView2WebErrorStatus.HostNameNotResolved =>
                "ELRORO server could not be reached. Check your internet connection or DNS settings.",
            CoreWebView2WebErrorStatus.Timeout =>
                "The connection timed out. Please try again in a moment.",
            CoreWebView2WebErrorStatus.Disconnected =>
                "No internet connection was detected. Check your network and try again.",
            CoreWebView2WebErrorStatus.CertificateIsInvalid =>
                "A secure connection could not be established because the certificate is invalid.",
            _ => "The page could not be loaded. Check your internet connection and try again."
        };

    private static void OpenExternal(Uri uri)
    {
        // Only web links are handed to the user's default browser; other
        // schemes would be dispatched to arbitrary local protocol handlers.
        if (!uri.IsAbsoluteUri ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            return;
        }

        try
        {
            // UseShellExecute hands the URL to the registered default handler instead of starting
            // it as an executable.
            Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
        }
        catch
        {
            // Never crash because Windows has no associated browser.
        }
    }

    /// <summary>
    /// Replaces each character the file system forbids with '_', e.g. "a:b?.pdf" becomes
    /// "a_b_.pdf".
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        foreach (var invalid in System.IO.Path.GetInvalidFileNameChars())
            name = name.Replace(invalid, '_');

        return string.IsNullOrWhiteSpace(name)
            ? "ELRORO-download"
            : name;
    }

    /// <summary>
    /// Example: if "report.pdf" exists, the method tries "report (2).pdf", then "report (3).pdf",
    /// and so on.
    /// </summary>
    private static string GetUniquePath(string directory, string fileName)
    {
        var path = System.IO.Path.Combine(directory, fileName);
        if (!System.IO.File.Exists(path))
            return path;

        var name = System.IO.Path.GetFileNameWithoutExtension(fileName);
        var extension = System.IO.Path.GetExtension(fileName);

        for (var index = 2; index < 10_000; index++)
        {
            path = System.IO.Path.Combine(
                directory,
                $"{name} ({index}){extension}");

            if (!System.IO.File.Exists(path))
                return path;
        }

        // Once counters 2 to 9999 are all taken, the name gets a local-time suffix instead, in the
        // form name-yyyyMMddHHmmss.
        return System.IO.Path.Combine(
            directory,
            $"{name}-{DateTime.Now:yyyyMMddHHmmss}{extension}");
    }

    /// <summary>
    /// Saves the window's state, collapses the three chrome rows, and maximizes without a frame.
    /// </summary>
    private void EnterFullscreen()
    {
        if (_fullscreen) return;

        _fullscreen = true;
        _savedWindowState = WindowState;
        _savedWindowStyle = WindowStyle;
        _savedResizeMode = ResizeMode;
        _savedBounds = new Rect(Left, Top, Width, Height);

        TitleBarRow.Height = new GridLength(0);
        ToolbarRow.Height = new GridLength(0);
        StatusRow.Height = new GridLength(0);
        // Style and resize mode change before maximizing, so the maximized window has no frame or
        // resize border.
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        WindowState = WindowState.Maximized;
    }

    /// <summary>
    /// Row heights go back to fixed values of 40, 48 and 23 rather than saved ones.
    /// </summary>
    private void ExitFullscreen()
    {
        if (!_fullscreen) return;

        _fullscreen = false;
        TitleBarRow.Height = new GridLength(40);
        ToolbarRow.Height = new GridLength(48);
        StatusRow.Height = new GridLength(23);

        WindowStyle = _savedWindowStyle;
        ResizeMode = _savedResizeMode;
        WindowState = _savedWindowState;

        // A window that was maximized before fullscreen stays maximized, so its bounds are not
        // reapplied.
        if (_savedWindowState == WindowState.Normal)
        {
            Left = _savedBounds.Left;
            Top = _savedBounds.Top;
            Width = _savedBounds.Width;
            Height = _savedBounds.Height;
        }
    }

    // -------------------------------------------------------------------------
    // Custom chrome + navigation event handlers
    // -------------------------------------------------------------------------

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Left-button presses only. A double-click toggles maximize; a single press drags the
        // window, but only in the Normal state.
        if (e.ChangedButton != MouseButton.Left) return;

        if (e.ClickCount == 2)
        {
            ToggleMaximize();
            return;
        }

        if (WindowState == WindowState.Normal)
        {
            // DragMove throws InvalidOperationException if the button is no longer pressed; that
            // case is ignored.
            try { DragMove(); } catch (InvalidOperationException) { }
        }
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void MaxRestoreButton_Click(object sender, RoutedEventArgs e)
    {
        ToggleMaximize();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Window_StateChanged(object? sender, EventArgs e)
    {
        // Can fire before the named elements exist, so it returns while the button is null.
        if (MaxRestoreButton is null) return;

        var maximized = WindowState == WindowState.Maximized;
        MaxRestoreButton.Content = maximized ? "\xE923" : "\xE922";
        MaxRestoreButton.ToolTip = maximized ? "Restore" : "Maximize";
        // The one-pixel border is removed while maximized.
        MainChromeBorder.BorderThickness = maximized ? new Thickness(0) : new Thickness(1);
    }

    private void ToggleMaximize()
    {
        // Ignored in fullscreen so window state stays consistent with _fullscreen.
        if (_fullscreen) return;
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;
    }

    private void BackButton_Click(object sender, RoutedEventArgs e)
    {
        // The null-conditional check makes these buttons do nothing before WebView2 is ready.
        if (Browser.CoreWebView2?.CanGoBack == true)
            Browser.CoreWebView2.GoBack();
    }

    private void ForwardButton_Click(object sender, RoutedEventArgs e)
    {
        if (Browser.CoreWebView2?.CanGoForward == true)
            Browser.CoreWebView2.GoForward();
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        await HardRefreshAsync();
    }

    private void HomeButton_Click(object sender, RoutedEventArgs e)
    {
        Navigate(ElroroUrlPolicy.HomeUrl);
    }

    private void PrintButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // If the system print dialog throws, the fallback asks the page to print itself. That
            // call is not awaited.
            Browser.CoreWebView2.ShowPrintUI(
                CoreWebView2PrintDialogKind.System);
        }
        catch
        {
            // Some hardened policies may disable the WebView2 print UI. Falling
            // back to the document's own print workflow preserves compatibility.
            Browser.CoreWebView2.ExecuteScriptAsync("window.print();");
        }
    }

    /// <summary>
    /// The button is disabled for the whole attempt so repeated clicks cannot start overlapping
    /// retries.
    /// </summary>
    private async void RetryButton_Click(object sender, RoutedEventArgs e)
    {
        RetryButton.IsEnabled = false;

        try
        {
            // In offline mode reachability is checked first. In error mode the page reloads at
            // once.
            if (_offlineMode)
            {
                SetReconnectingState();
                ErrorTitleText.Text = "Checking connection";
                ErrorMessageText.Text = "Trying to reconnect to ELRORO...";

                var token = _backgroundCts?.Token ?? System.Threading.CancellationToken.None;
                var reachable = await ConnectivityService.CanReachElroroAsync(token);

                if (!reachable)
                {
                    // Still unreachable: the offline overlay is shown again, and the finally
                    // re-enables the button.
                    ShowOffline("The network is still unavailable.");
                    return;
                }

                SetConnectedState();
            }

            RetryCurrentNavigation();
        }
        catch (OperationCanceledException)
        {
            // The window is closing.
        }
        catch (Exception ex)
        {
            CrashLogger.Exception("RetryNavigation", ex);
            ShowError(
                "Unable to reconnect",
                "ELRORO could not reload the page. Please try again.");
        }
        finally
        {
            RetryButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// A trusted current page is hard-refreshed, so the user stays on it. Anything else, such as an
    /// empty source after a failed first load, reloads the startup URL.
    /// </summary>
    private void RetryCurrentNavigation()
    {
        ErrorOverlay.Visibility = Visibility.Collapsed;

        if (ElroroUrlPolicy.IsTrusted(Browser.Source?.ToString()))
            _ = HardRefreshAsync();
        else
            Navigate(_startupUrl);
    }

    private async void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        if (_availableUpdate is not null)
            await PromptForUpdateAsync(_availableUpdate);
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // F5 matches regardless of modifiers. The other shortcuts require exactly that modifier,
        // so Ctrl+Shift+P is not caught.
        if (e.Key == Key.F5)
        {
            _ = HardRefreshAsync();
            e.Handled = true;
        }
        else if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.P)
        {
            PrintButton_Click(sender, new RoutedEventArgs());
            e.Handled = true;
        }
        else if (Keyboard.Modifiers == ModifierKeys.Alt && e.Key == Key.Left)
        {
            BackButton_Click(sender, new RoutedEventArgs());
            e.Handled = true;
        }
        else if (Keyboard.Modifiers == ModifierKeys.Alt && e.Key == Key.Right)
        {
            ForwardButton_Click(sender, new RoutedEventArgs());
            e.Handled = true;
        }
    }

    /// <summary>
    /// Closing runs in two passes. The first stops background work, cancels the close, saves
    /// cookies and queues Close again. The second pass sees the flag and lets the window close.
    /// </summary>
    private async void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (_closeAfterCookieSave) return;

        _connectivityTimer.Stop();
        // Stops pending connectivity checks, the update check and any installer download.
        _backgroundCts?.Cancel();

        try
        {
            var current = Browser.Source?.ToString() ?? "";
            // Without a browser or a trusted page, e.Cancel stays false and the window closes at
            // once with no save.
            if (Browser.CoreWebView2 is not null &&
                ElroroUrlPolicy.IsTrusted(current))
            {
                // The close is held until the save ends, then runs again.
                e.Cancel = true;
                // e.Cancel has to be set before this await, because the handler returns to WPF at
                // the first await and a later assignment would come too late.
                await CookieVault.SaveForUriAsync(Browser.CoreWebView2, current);
            }
        }
        catch
        {
            // Never prevent the school from closing the application.
        }
        finally
        {
            // Setting the source to null means later token reads fall back to
            // CancellationToken.None.
            _backgroundCts?.Dispose();
            _backgroundCts = null;
            if (e.Cancel)
            {
                _closeAfterCookieSave = true;
                // Close cannot be called from inside the Closing event, so the second close is
                // queued on the dispatcher.
                _ = Dispatcher.InvokeAsync(Close);
            }
        }
    }
}
