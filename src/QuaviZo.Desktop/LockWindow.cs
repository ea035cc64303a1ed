/*
 * Hosts the Dashboard kiosk page in a WebView2 control layered over a branded notice, and shows
 * one or the other depending on the connection state and whether the page loaded. Update takes the
 * connection state and display info, accepts the localized page URL only when it is on the
 * configured Dashboard origin, and sets the notice text. RetryPageAsync, run on Loaded and
 * callable again, builds and locks down the browser, navigates, and rebuilds it after a stall, a
 * process failure or a runtime update. Failures pass through PageFailed, which hides the page and
 * delays the next attempt by 15 seconds. The window refuses to close until CloseForShutdown sets
 * allowClose, which also makes pending async steps and handlers stand down.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using QuaviZo.Core;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace QuaviZo.Desktop;

/// <summary>WebView2 host for the Dashboard kiosk page with a local fallback notice.</summary>
internal sealed class LockWindow : Window
{
    private readonly ClientOptions options;
    /// <summary>
    /// Not readonly because a rebuild swaps in a new control. Handlers compare the view they
    /// captured with this field and ignore events from a replaced one.
    /// </summary>
    private WebView2 webView = new();
    private readonly Grid displayPanel = new();
    private readonly StackPanel notice = new();
    private readonly TextBlock heading = new();
    private readonly TextBlock body = new();
    private readonly Action<string, Exception?> report;
    private Uri? pageUrl;
    private readonly string language;
    /// <summary>
    /// pageAllowed follows the connection state; pageShown means the current URL loaded; pageFailed
    /// forces the offline notice even while Online; navigationInProgress stops overlapping
    /// attempts; initialized means the current control has a configured core.
    /// </summary>
    private bool pageAllowed, pageShown, pageFailed, navigationInProgress, initialized;
    private DateTimeOffset nextRetry;
    private bool allowClose, recreateWebView;
    private DateTimeOffset navigationStartedAt;
    private CoreWebView2Environment? environment;
    private EventHandler<object>? runtimeUpdated;

    public LockWindow(ClientOptions options, string language, Action quit, Action<string, Exception?> report)
    {
        this.options = options;
        this.language = language;
        this.report = report;
        Title = BuildConfiguration.Current.ApplicationName + " " + BuildInfo.Version;
        Width = 900;
        Height = 650;
        Background = Brand.BrushOf("Bg00");
        Foreground = Brand.BrushOf("Text00");
        Icon = Brand.Icon;
        // Lock test mode removes the window frame and resizing, keeps the window on top and hides
        // it from the taskbar.
        if (options.LockTest)
        {
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            Topmost = true;
            ShowInTaskbar = false;
        }
        Content = displayPanel;

        notice.HorizontalAlignment = HorizontalAlignment.Center;
        notice.VerticalAlignment = VerticalAlignment.Center;
        notice.Margin = new Thickness(48);
        notice.MaxWidth = 880;
        var mark = Brand.Mark(72);
        mark.Margin = new Thickness(0, 0, 0, 36);
        notice.Children.Add(mark);

        heading.Style = Brand.StyleOf("Heading");
        heading.FontSize = 44;
        heading.LineHeight = 54;
        heading.TextAlignment = TextAlignment.Center;
        notice.Children.Add(heading);

        body.Style = Brand.StyleOf("Muted");
        body.FontSize = 22;
        body.TextAlignment = TextAlignment.Center;
        body.Margin = new Thickness(0, 20, 0, 0);
        notice.Children.Add(body);
        displayPanel.Children.Add(notice);

        webView.Visibility = Visibility.Collapsed;
        displayPanel.Children.Add(webView);
        // Without allowClose, a close is cancelled: in lock test mode it is only reported, and
        // otherwise the quit callback runs instead.
        Closing += (_, args) =>
        {
            if (options.LockTest && !allowClose)
            {
                args.Cancel = true;
                this.report("window-close-rejected", null);
            }
            else if (!allowClose)
            {
                args.Cancel = true;
                quit();
            }
        };
        Loaded += async (_, _) =>
        {
            await RetryPageAsync();
        };
    }

    /// <summary>Updates the notice for the connection state and adopts the localized kiosk page of the display.</summary>
    public void Update(string connection, DisplayInfo? display)
    {
        // Every other state, including Starting, Online and any unknown value, allows the page.
        pageAllowed = connection is not ("PairingRequired" or "Unauthorized");
        if (display is not null)
        {
            // Only kiosk pages on the configured Dashboard origin are accepted.
            var candidate = display.DisplayUrl.GetLeftPart(UriPartial.Authority) == options.DisplayUrl.GetLeftPart(UriPartial.Authority)
                ? ScreenLanguage.LocalizePageUrl(display.DisplayUrl, language)
                : null;
            // A new URL resets the load state and the retry delay, so the next retry navigates at
            // once. A null display leaves pageUrl unchanged.
            if (candidate != pageUrl)
            {
                pageUrl = candidate;
                pageShown = false;
                pageFailed = false;
                nextRetry = DateTimeOffset.MinValue;
            }
        }
        // Starting, and Online without a failed load, leave the notice blank. Online after a
        // failure falls through to the offline text. The casts give the switch arms a shared
        // nullable tuple type.
        var text = connection switch
        {
            "PairingRequired" => ("NotPairedHeading", "NotPaired"),
            "Unauthorized" => ("NotInUseHeading", "AskStaff"),
            "Starting" => ((string?)null, (string?)null),
            "Online" when !pageFailed => ((string?)null, (string?)null),
            _ => ("OfflineHeading", "AskStaff")
        };
        // Pairing status, prompts and errors are translated locally.
        heading.Text = text.Item1 is null ? "" : UiText.Screen(text.Item1, language);
        body.Text = text.Item2 is null ? "" : UiText.Screen(text.Item2, language);
        // The page shows only when it is allowed and has loaded; otherwise the notice shows.
        ShowPage(pageAllowed && pageShown);
    }

    private void ShowPage(bool show)
    {
        notice.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        webView.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Retries after errors and replaces the WebView if a navigation wedges or its process exits.</summary>
    public async Task RetryPageAsync()
    {
        if (allowClose) return;
        // A navigation pending for more than 30 seconds counts as failed. PageFailed sets a
        // 15-second back-off, so the rebuild happens on a later call.
        if (navigationInProgress && DateTimeOffset.UtcNow - navigationStartedAt > TimeSpan.FromSeconds(30))
        {
            recreateWebView = true;
            PageFailed("page-load-timed-out");
        }
        // Nothing happens while an attempt is in flight, during the back-off, or without an
        // accepted URL.
        if (navigationInProgress || DateTimeOffset.UtcNow < nextRetry || pageUrl is null)
            return;
        navigationInProgress = true;
        navigationStartedAt = DateTimeOffset.UtcNow;
        WebView2? initializingView = null;
        try
        {
            if (recreateWebView)
            {
                UnsubscribeRuntimeUpdate();
                // The old control is removed and disposed, and a collapsed replacement takes its
                // place. initialized is cleared so a new core is built below.
                var stale = webView; webView = new() { Visibility = Visibility.Collapsed };
                displayPanel.Children.Remove(stale); stale.Dispose(); displayPanel.Children.Add(webView);
                initialized = false; recreateWebView = false;
            }
            if (!initialized)
            {
                initializingView = webView;
                // Each language gets its own user data folder under DataDirectory, and the browser
                // language is set to match.
                var createdEnvironment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(
                    options.DataDirectory, "webview", language), new CoreWebView2EnvironmentOptions { Language = language });
                // After each await, the attempt is abandoned if the view was replaced or shutdown
                // began in the meantime.
                if (!ReferenceEquals(initializingView, webView) || allowClose) return;
                await initializingView.EnsureCoreWebView2Async(createdEnvironment);
                if (!ReferenceEquals(initializingView, webView) || allowClose) return;
                var core = initializingView.CoreWebView2;
                var registeredView = initializingView;
                // Turns off web messaging, host objects, dev tools, context menus, browser
                // shortcut keys and script dialogs.
                core.Settings.IsWebMessageEnabled = false;
                core.Settings.AreHostObjectsAllowed = false;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.AreDefaultContextMenusEnabled = false;
                core.Settings.AreBrowserAcceleratorKeysEnabled = false;
                core.Settings.AreDefaultScriptDialogsEnabled = false;
                // Popups are swallowed, downloads cancelled and every permission request denied.
                core.NewWindowRequested += (_, args) => args.Handled = true;
                core.DownloadStarting += (_, args) => args.Cancel = true;
                core.PermissionRequested += (_, args) => args.State = CoreWebView2PermissionState.Deny;
                core.NavigationStarting += (_, args) =>
                {
                    // Top-level navigation is allowed only to exactly pageUrl, read when the event
                    // fires, so links to any other page are cancelled.
                    if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out var target) || target != pageUrl)
                        args.Cancel = true;
                };
                core.FrameNavigationStarting += (_, args) =>
                {
                    // Frames may load any address on the configured Dashboard origin and nothing
                    // else.
                    if (!Uri.TryCreate(args.Uri, UriKind.Absolute, out var target)
                        || target.GetLeftPart(UriPartial.Authority) != options.DisplayUrl.GetLeftPart(UriPartial.Authority))
                        args.Cancel = true;
                };
                core.ServerCertificateErrorDetected += (_, args) =>
                    args.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
                core.NavigationCompleted += (_, args) =>
                {
                    if (!ReferenceEquals(registeredView, webView) || allowClose) return;
                    navigationInProgress = false;
                    // Success needs both a completed navigation and a 2xx status; a 404 page, for
                    // example, counts as a failure.
                    if (args.IsSuccess && args.HttpStatusCode is >= 200 and < 300)
                    {
                        pageShown = true;
                        pageFailed = false;
                        ShowPage(pageAllowed);
                    }
                    else PageFailed("page-load-failed");
                };
                core.ProcessFailed += (_, _) =>
                {
                    // Never let one restart overlap its replacement view.
                    if (!ReferenceEquals(registeredView, webView) || allowClose) return;
                    recreateWebView = true;
                    PageFailed("webview-process-failed");
                };
                environment = createdEnvironment;
                // The handler is kept in a field so UnsubscribeRuntimeUpdate can detach it.
                runtimeUpdated = (_, _) =>
                {
                    // Runtime events happen off the WPF thread; apply the replacement where STA UI belongs.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (!allowClose && ReferenceEquals(registeredView, webView)
                            && (!options.LockTest || IsVisible))
                        {
                            recreateWebView = true;
                            PageFailed("webview-runtime-updated");
                            nextRetry = DateTimeOffset.MinValue;
                        }
                    }));
                };
                environment.NewBrowserVersionAvailable += runtimeUpdated;
                initialized = true;
            }

            // When the page is already shown, the call only releases the guard. Otherwise
            // NavigationCompleted clears the guard when the load ends.
            if (pageShown)
                navigationInProgress = false;
            else webView.CoreWebView2.Navigate(pageUrl.AbsoluteUri);
        }
        catch (Exception error)
        {
            // Errors from a replaced view or during shutdown are dropped. Any other error
            // schedules a full rebuild after the back-off.
            if (allowClose || initializingView is not null && !ReferenceEquals(initializingView, webView)) return;
            navigationInProgress = false; initialized = false; recreateWebView = true;
            PageFailed("webview-initialization-failed", error);
        }
    }

    private void PageFailed(string name, Exception? error = null)
    {
        navigationInProgress = false; pageShown = false; pageFailed = true;
        // The 15-second back-off can be shortened by the caller, as the runtime-update handler
        // does.
        ShowPage(false); nextRetry = DateTimeOffset.UtcNow.AddSeconds(15);
        report(name, error);
    }

    /// <summary>
    /// allowClose is set before Close so the Closing handler lets this close through; a second call
    /// returns at once.
    /// </summary>
    public void CloseForShutdown()
    {
        if (allowClose) return;
        allowClose = true;
        UnsubscribeRuntimeUpdate();
        webView.Dispose();
        Close();
    }

    private void UnsubscribeRuntimeUpdate()
    {
        // Clearing both fields lets later calls skip detaching.
        if (environment is not null && runtimeUpdated is not null)
            environment.NewBrowserVersionAvailable -= runtimeUpdated;
        environment = null;
        runtimeUpdated = null;
    }
}
