/*
 * Hosts one WebView2 page in a grid, with a black cover on top that shows a spinner while loading
 * and an error text with a Retry button on failure. NavigateAsync creates the core once and then
 * navigates. The core's handlers remember the latest navigation id and drop events from superseded
 * navigations. For the List and Performer roles, a startup script restricted to one fixed origin
 * gives each document a random token. The host reads that token after DOMContentLoaded, replays
 * queued page messages and guards every later script call with it. The cover hides when the page
 * reports layout ready, or for Browser panes when navigation completes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using Babe.Models;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;

namespace Babe.Controls;

public sealed partial class WebPane : Grid, IDisposable {
    /// <summary>
    /// Awaited once per initialization attempt, and whatever it returns, null included, is passed
    /// straight to EnsureCoreWebView2Async.
    /// </summary>
    private readonly Func<Task<CoreWebView2Environment?>> environment;
    private readonly SharedWeb shared;
    private readonly Border cover;
    private readonly ProgressRing spinner;
    private readonly TextBlock error;
    private readonly Button retry;
    /// <summary>
    /// Page messages that arrived before DocumentToken was known, in arrival order; cleared on each
    /// accepted navigation and on dispose.
    /// </summary>
    private readonly List<(string Source, string Json)> pending = [];
    /// <summary>
    /// Id of the latest navigation accepted by NavigationStarting; DOMContentLoaded and
    /// NavigationCompleted ignore events carrying any other id.
    /// </summary>
    private ulong navigationId;
    /// <summary>
    /// Bumped by every NavigateAsync call and by Dispose, so an initialization finishing after a
    /// newer request or disposal does not navigate or report errors.
    /// </summary>
    private int requestGeneration;
    private string? requestedUrl;
    /// <summary>
    /// Shared by all NavigateAsync calls; reset to null only when the attempt faulted, so the next
    /// navigation tries again.
    /// </summary>
    private Task? initialization;
    /// <summary>
    /// Set when a Browser download starts, so the unsuccessful navigation that follows clears the
    /// cover instead of showing an error.
    /// </summary>
    private bool downloadNavigation;

    public Guid Id { get; } = Guid.NewGuid();
    public WebRole Role { get; }
    public WebView2 View { get; } = new() { DefaultBackgroundColor = Windows.UI.Color.FromArgb(255, 0, 0, 0) };
    public CoreWebView2? Core => View.CoreWebView2;
    public string Url => Core?.Source ?? "";
    /// <summary>
    /// Null from NavigationStarting until DOMContentLoaded reads it; Browser panes never set it, so
    /// InvokeAsync does nothing for them.
    /// </summary>
    public string? DocumentToken { get; private set; }
    public bool IsDisposed { get; private set; }
    /// <summary>
    /// Becomes true on the first NavigateAsync; until then SetCover(false) still leaves the idle
    /// cover visible.
    /// </summary>
    public bool HasContent { get; private set; }
    public event Action<WebPane, PageMessage>? Message;
    public event Action<WebPane>? Navigated;
    public event Action<WebPane, string>? Popup;
    public event Action<WebPane, CoreWebView2DownloadStartingEventArgs>? Download;

    public WebPane(WebRole role, SharedWeb shared, Func<Task<CoreWebView2Environment?>> environment) {
        Role = role; this.shared = shared;
        this.environment = environment;
        Background = new SolidColorBrush(Colors.Black);
        spinner = new ProgressRing { IsActive = false, Width = 30, Height = 30 };
        error = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 360, HorizontalAlignment = HorizontalAlignment.Center };
        retry = new Button { Content = "Retry", HorizontalAlignment = HorizontalAlignment.Center };
        var panel = new StackPanel { Spacing = 12, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(16) };
        panel.Children.Add(spinner); panel.Children.Add(error); panel.Children.Add(retry);
        cover = new Border { Background = new SolidColorBrush(Colors.Black), Child = panel };
        Children.Add(View); Children.Add(cover);
        // Goes through NavigateAsync rather than Reload so a faulted initialization is retried as
        // well.
        retry.Click += async (_, _) => { if (requestedUrl != null) await NavigateAsync(requestedUrl); };
        SetCover(false);
    }

    /// <summary>
    /// If the pane was disposed while the core was being created, no handlers or scripts are
    /// attached.
    /// </summary>
    private async Task InitializeAsync() {
        await View.EnsureCoreWebView2Async(await environment());
        if (IsDisposed) return;
        var core = Core!;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.IsPinchZoomEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = Role == WebRole.Browser;
        core.Settings.IsStatusBarEnabled = false;
        // Non-Browser panes may only go to URIs SharedWeb.SiteUri accepts; Browser panes accept
        // about:blank or anything SharedWeb.Address accepts. Accepted navigations reset all
        // per-document state and show the loading cover.
        core.NavigationStarting += (_, e) => {
            if (Role != WebRole.Browser && !SharedWeb.SiteUri(e.Uri, out var _))
            { e.Cancel = true; return; }
            if (Role == WebRole.Browser && e.Uri != "about:blank" && SharedWeb.Address(e.Uri) == null)
            { e.Cancel = true; return; }
            navigationId = e.NavigationId;
            DocumentToken = null; pending.Clear(); downloadNavigation = false;
            if (Role != WebRole.Browser) core.IsMuted = true;
            SetCover(true);
        };
        // Only allowed URLs become requestedUrl, so Retry and ReloadAsync return to the last
        // allowed page; Navigated fires either way.
        core.SourceChanged += (_, _) => {
            if (!IsDisposed && (Role == WebRole.Browser ? SharedWeb.Address(core.Source) != null : SharedWeb.SiteUri(core.Source, out _)))
                requestedUrl = core.Source;
            if (!IsDisposed) Navigated?.Invoke(this);
        };
        core.HistoryChanged += (_, _) => { if (!IsDisposed) Navigated?.Invoke(this); };
        // Non-Browser only. The navigation id is checked again after the await because a newer
        // navigation may have started meanwhile.
        core.DOMContentLoaded += async (_, e) => {
            var id = e.NavigationId;
            if (IsDisposed || id != navigationId || Role == WebRole.Browser) return;
            try {
                var raw = await core.ExecuteScriptAsync("window.__babeWindowsToken ?? null");
                if (IsDisposed || navigationId != id) return;
                // If the page has no token the script yields null, DocumentToken stays null, and
                // the replayed messages below go straight back into pending.
                DocumentToken = JsonSerializer.Deserialize<string>(raw);
                // Copied and cleared before replay because Receive may append to pending while the
                // loop runs.
                var queued = pending.ToArray();
                pending.Clear();
                foreach (var m in queued) Receive(m.Source, m.Json);
                if (Role == WebRole.List) Message?.Invoke(this, new PageMessage("listReady",
                    JsonSerializer.SerializeToElement<object?>(null), DocumentToken ?? ""));
                // The page's babeLayoutReady reply, handled in Receive, is what hides the cover.
                await InvokeAsync("reportLayoutReady");
            } catch (Exception ex) { if (navigationId == id) Fail(ex.Message); }
        };
        // Failures show an error unless a Browser download caused them; on success Browser panes
        // uncover, other roles request the layout-ready report again.
        core.NavigationCompleted += async (_, e) => {
            if (IsDisposed || e.NavigationId != navigationId) return;
            Navigated?.Invoke(this);
            if (!e.IsSuccess) {
                if (Role == WebRole.Browser && downloadNavigation) SetCover(false);
                else Fail($"Navigation failed: {e.WebErrorStatus}");
                return;
            }
            if (Role == WebRole.Browser) SetCover(false);
            else await InvokeAsync("reportLayoutReady");
        };
        // Not filtered by navigation id; any renderer failure shows the error cover.
        core.ProcessFailed += (_, e) => Fail($"The web renderer stopped ({e.ProcessFailedKind}). Reload this pane, or restart Babe if recovery fails.");
        core.WebMessageReceived += (_, e) => Receive(e.Source, e.WebMessageAsJson);
        // No new window ever opens; the requested URI is handed to Popup subscribers instead.
        core.NewWindowRequested += (_, e) => { e.Handled = true; Popup?.Invoke(this, e.Uri); };
        // Downloads are allowed only in Browser panes; other roles cancel and mark them handled so
        // no download UI appears.
        core.DownloadStarting += (_, e) => {
            if (Role == WebRole.Browser) {
                downloadNavigation = true;
                Download?.Invoke(this, e); SetCover(false);
            } else { e.Cancel = true; e.Handled = true; }
        };
        // Browser pages get no injected script, so they never have a token or layout-ready report.
        if (Role == WebRole.Browser) return;
        var end = shared.Compose(Role == WebRole.List ? "listEnd" : "performerEnd");
        var start = shared.Compose("readinessStart") + (Role == WebRole.Performer ? $"\n{shared.Compose("performerStart")}" : "");
        // Every post is wrapped in the version 1 envelope that Receive validates, carrying this
        // document's token.
        var setup = "window.__babeWindowsToken = crypto.randomUUID();\r\n" +
            "window.babeHost.post = (type, payload = null) => window.chrome.webview.postMessage({\r\n" +
            "    version: 1, type, payload, documentToken: window.__babeWindowsToken\r\n});";
        // Performer only. Ctrl+wheel becomes magnify with delta clamped to ±0.5, e.g. deltaY -60
        // gives 0.2. Two touch points give the distance ratio minus one at their midpoint, e.g.
        // fingers moving from 100 to 110 pixels apart give 0.1.
        var gestures = Role != WebRole.Performer ? "" :
            "// Chromium exposes precision-touchpad pinch as ctrl+wheel. Keep coordinates in CSS pixels.\r\n" +
            "document.addEventListener('wheel', e => {\r\n    if (!e.ctrlKey) return;\r\n" +
            "    e.preventDefault(); e.stopImmediatePropagation();\r\n" +
            "    const delta = Math.max(-0.5, Math.min(0.5, -e.deltaY / 300));\r\n" +
            "    if ([delta,e.clientX,e.clientY].every(Number.isFinite))\r\n" +
            "        window.babeHost.invoke('magnify',[delta,e.clientX,e.clientY]);\r\n}, {capture:true,passive:false});\r\n" +
            "let fingers = new Map(), distance = 0, pinching = false;\r\n" +
            "document.addEventListener('pointerdown', e => {\r\n    if(e.pointerType!=='touch') return;\r\n" +
            "    fingers.set(e.pointerId,[e.clientX,e.clientY]);\r\n    if(fingers.size===2) pinching=true;\r\n}, {capture:true});\r\n" +
            "document.addEventListener('pointermove', e => {\r\n    if(!fingers.has(e.pointerId)) return;\r\n" +
            "    fingers.set(e.pointerId,[e.clientX,e.clientY]);\r\n" +
            "    if(pinching) { e.preventDefault(); e.stopImmediatePropagation(); }\r\n    if(fingers.size!==2) return;\r\n" +
            "    const [a,b]=[...fingers.values()], d=Math.hypot(a[0]-b[0],a[1]-b[1]);\r\n" +
            "    if(distance>0 && d>0) window.babeHost.invoke('magnify',[d/distance-1,(a[0]+b[0])/2,(a[1]+b[1])/2]);\r\n" +
            "    distance=d;\r\n}, {capture:true,passive:false});\r\n" +
            "for(const name of ['pointerup','pointercancel']) document.addEventListener(name,e=>{\r\n" +
            "    fingers.delete(e.pointerId);distance=0;\r\n    if(fingers.size===0) pinching=false;\r\n});\r\n" +
            "document.documentElement.style.touchAction='none';";
        // List only: pull-to-refresh on the Performers nav inside a shadow root. A wheel burst
        // ends after a 200 ms gap or a change of list, and arms only if the list is at the top
        // when it begins. Upward deltas are scaled by 16 for line mode or the list height for page
        // mode; e.g. two line-mode events of deltaY -1 give 16 then 32, passing 20 and reloading.
        // A single-finger downward drag over 20 pixels does the same. The reloading flag allows
        // one reload per document.
        var refresh = Role != WebRole.List ? "" :
            "(() => {\r\n" +
            "    // The list owns its scrollbar. The page can still scroll to lazy-load cards.\r\n" +
            "    document.documentElement.style.setProperty('scrollbar-width', 'none', 'important');\r\n" +
            "    const threshold = 20;\r\n" +
            "    const scrollBurstGap = 200;\r\n" +
            "    const listFor = event => event.composedPath().find(element =>\r\n" +
            "        element instanceof HTMLElement && element.matches('nav[aria-label=\"Performers\"]')\r\n" +
            "        && element.getRootNode() instanceof ShadowRoot);\r\n" +
            "    let reloading = false;\r\n" +
            "    function refresh() {\r\n" +
            "        if (reloading) return;\r\n" +
            "        reloading = true;\r\n" +
            "        window.babeSetLayoutReady?.(false);\r\n" +
            "        location.reload();\r\n" +
            "    }\r\n" +
            "\r\n" +
            "    // WebView2's wheel events do not expose native gesture phases.\r\n" +
            "    // A burst that started inside the list cannot arm by reaching the top.\r\n" +
            "    let wheelList, wheelTime = -Infinity, wheelArmed = false, wheelDistance = 0;\r\n" +
            "    document.addEventListener('wheel', event => {\r\n" +
            "        const list = listFor(event);\r\n" +
            "        if (list !== wheelList || event.timeStamp - wheelTime >= scrollBurstGap) {\r\n" +
            "            wheelArmed = !!list && list.scrollTop <= 1;\r\n" +
            "            wheelDistance = 0;\r\n" +
            "        }\r\n" +
            "        wheelList = list;\r\n" +
            "        wheelTime = event.timeStamp;\r\n" +
            "        if (!wheelArmed || !list) return;\r\n" +
            "\r\n" +
            "        const mode = event.deltaMode;\r\n" +
            "        const delta = event.deltaY;\r\n" +
            "        if (event.ctrlKey || list.scrollTop > 1 || !(delta < 0) ||\r\n" +
            "            !Number.isFinite(delta) || Math.abs(event.deltaX) > -delta) {\r\n" +
            "            wheelArmed = false;\r\n" +
            "            return;\r\n" +
            "        }\r\n" +
            "        const scale = mode === 1 ? 16 : mode === 2 ? list.clientHeight : 1;\r\n" +
            "        wheelDistance -= delta * scale;\r\n" +
            "        if (wheelDistance > threshold) refresh();\r\n" +
            "    }, { capture: true, passive: true });\r\n" +
            "\r\n" +
            "    let pull;\r\n" +
            "    document.addEventListener('touchstart', event => {\r\n" +
            "        const list = listFor(event);\r\n" +
            "        const finger = event.touches[0];\r\n" +
            "        pull = event.touches.length === 1 && list && list.scrollTop <= 1\r\n" +
            "            ? { list, x: finger.clientX, y: finger.clientY } : null;\r\n" +
            "    }, { capture: true, passive: true });\r\n" +
            "    document.addEventListener('touchmove', event => {\r\n" +
            "        if (!pull) return;\r\n" +
            "        const finger = event.touches[0];\r\n" +
            "        if (event.touches.length !== 1 || pull.list.scrollTop > 1 || !event.cancelable) {\r\n" +
            "            pull = null;\r\n" +
            "            return;\r\n" +
            "        }\r\n" +
            "        const dx = finger.clientX - pull.x;\r\n" +
            "        const dy = finger.clientY - pull.y;\r\n" +
            "        if (dy < 0 || Math.abs(dx) > dy) {\r\n" +
            "            pull = null;\r\n" +
            "            return;\r\n" +
            "        }\r\n" +
            "        if (dy === 0) return;\r\n" +
            "        event.preventDefault();\r\n" +
            "        if (dy > threshold) refresh();\r\n" +
            "    }, { capture: true, passive: false });\r\n" +
            "    for (const name of ['touchend', 'touchcancel'])\r\n" +
            "        document.addEventListener(name, () => { pull = null; }, { capture: true, passive: true });\r\n" +
            "})();";
        // Runs only in the top frame of that origin: start fragments and token setup immediately,
        // then end, refresh and gestures once at DOMContentLoaded.
        await core.AddScriptToExecuteOnDocumentCreatedAsync("if(window.top===window && location.origin==='https://chaturbate.com'){\n" +
            $"{start}\n{setup}\ndocument.addEventListener('DOMContentLoaded',()=>{{\n{end}\n{refresh}\n{gestures}\n}},{{once:true}});\n}}");
    }

    /// <summary>
    /// Only the latest call navigates and reports errors; earlier calls still awaiting
    /// initialization become no-ops.
    /// </summary>
    public async Task NavigateAsync(string url) {
        requestedUrl = url; HasContent = true;
        var generation = ++requestGeneration;
        SetCover(true);
        var attempt = initialization ??= InitializeAsync();
        try {
            await attempt;
            if (!IsDisposed && generation == requestGeneration) Core!.Navigate(url);
        } catch (Exception e) {
            // Only an initialization fault is cleared for retry; an exception from Navigate itself
            // keeps the working core.
            if (attempt.IsFaulted && initialization == attempt) initialization = null;
            if (generation == requestGeneration) Fail(e.Message);
        }
    }

    /// <summary>
    /// Does nothing before the first navigation or after disposal.
    /// </summary>
    public Task ReloadAsync() {
        if (IsDisposed || requestedUrl == null) return Task.CompletedTask;
        // A failure cover hides the removed content and gets a chance to recreate it.
        if (Core == null || retry.Visibility == Visibility.Visible) return NavigateAsync(requestedUrl);
        try { Core.Reload(); } catch (Exception e) when (e is COMException or InvalidOperationException) { Fail(e.Message); }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Does nothing until a token is known. The script re-checks the page's token against the one
    /// captured here, so a command meant for an old document is skipped in its replacement.
    /// </summary>
    public async Task InvokeAsync(string command, params object?[] args) {
        var token = DocumentToken;
        if (IsDisposed || Core == null || token == null) return;
        // Serializing the token yields a quoted, escaped JavaScript string literal for the
        // comparison.
        var guard = JsonSerializer.Serialize(token);
        var script = $"if(window.__babeWindowsToken==={guard}){{{SharedWeb.Command(command, args)}}}";
        try { await Core.ExecuteScriptAsync(script); }
        catch (Exception e) when (e is COMException or InvalidOperationException) {
            // A discarded execution context must return its promise without
            // touching the replacement context.
            if (token == DocumentToken) Fail(e.Message);
        }
    }

    /// <summary>
    /// Accepts only site sources, queues until the token is known, and silently drops anything not
    /// matching the envelope: an object with numeric version 1, string type, any payload and a
    /// string documentToken. Messages with other tokens are still raised; only the cover check
    /// compares tokens.
    /// </summary>
    private void Receive(string source, string json) {
        if (IsDisposed || !SharedWeb.SiteUri(source, out _)) return;
        if (DocumentToken == null) { pending.Add((source, json)); return; }
        PageMessage message;
        try {
            var root = JsonSerializer.Deserialize<JsonElement>(json);
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("version", out var version) || version.ValueKind != JsonValueKind.Number || version.GetDouble() != 1
                || !root.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String
                || !root.TryGetProperty("payload", out var payload)
                || !root.TryGetProperty("documentToken", out var token) || token.ValueKind != JsonValueKind.String) return;
            message = new PageMessage(type.GetString()!, payload, token.GetString()!);
        } catch (JsonException) { return; }
        if (message.Type == "babeLayoutReady" && message.Token == DocumentToken) SetCover(false);
        Message?.Invoke(this, message);
    }

    /// <summary>
    /// Clears any error and hides Retry; the cover stays visible while loading or before any
    /// content was requested.
    /// </summary>
    private void SetCover(bool loading) {
        error.Text = ""; retry.Visibility = Visibility.Collapsed; spinner.IsActive = loading;
        cover.Visibility = loading || !HasContent ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The error stays up until the next SetCover, from a new navigation or a layout-ready report.
    /// </summary>
    private void Fail(string message) {
        if (IsDisposed) return;
        spinner.IsActive = false; error.Text = message; retry.Visibility = Visibility.Visible;
        cover.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The page-side command is skipped while no token is known, leaving only the core mute.
    /// </summary>
    public void Mute() {
        if (Core != null && !IsDisposed) Core.IsMuted = true;
        _ = InvokeAsync("muteAudio");
    }

    /// <summary>
    /// Safe to call twice. Bumping the generation stops pending NavigateAsync calls, and the
    /// handlers above all check IsDisposed.
    /// </summary>
    public void Dispose() {
        if (IsDisposed) return;
        IsDisposed = true; requestGeneration++; DocumentToken = null; pending.Clear();
        View.Close(); Children.Clear();
    }
}

/// <summary>
/// Browser panes navigate freely with context menus and downloads and get no script; List and
/// Performer panes are limited to the site, muted on navigation and scripted.
/// </summary>
public enum WebRole { List, Performer, Browser }
