/*
 * Hosts a sidebar list page, a grid of performer web panes, an overlay browser and a downloads
 * panel, all as WebView2 panes that share one lazily created browser environment. SetUp wires
 * everything once. After that, most control arrives as page messages in HandleMessage, which lead
 * to layout changes, expansion or fullscreen, swapping, replacing panes, or opening the overlay
 * browser. Shared state (current layout and category, the expanded pane, the open browser, and the
 * dialog and closing flags) gates these actions. For example, layout changes and list-driven
 * navigation are ignored while the browser is open. Preferences are saved whenever layout, side or
 * bounds change and again on close.
 */
using Babe.Controls;
using Babe.Models;
using Babe.Services;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Web.WebView2.Core;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Uri = System.Uri;
using Visibility = Microsoft.UI.Xaml.Visibility;
using Windows.System;
using WinRT.Interop;

namespace Babe
{
    public sealed partial class MainWindow : Window
    {
        // =========================
        // State
        // =========================
        static readonly SolidColorBrush SelectedIconColor = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 51, 119, 245));
        static readonly SolidColorBrush LayoutIconColor = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 160, 160, 160));
        static readonly SolidColorBrush CategoryIconColor = new SolidColorBrush(Microsoft.UI.ColorHelper.FromArgb(255, 231, 231, 231));
        /// <summary>
        /// Loaded when the window is constructed, before the constructor body and SetUp run.
        /// </summary>
        readonly Preferences preferences = Preferences.Load();
        SharedWeb shared;
        /// <summary>
        /// list is the sidebar pane and lives for the whole window; browser is non-null only while
        /// the overlay browser is open.
        /// </summary>
        WebPane list, browser;
        readonly PaneGrid panes = new();
        PaneLayout layout;
        Category category;
        DownloadManager downloads;
        WindowPlacement placement;
        KeyboardRouter keyboard;
        /// <summary>
        /// The button whose tooltip bubble is showing; HideTooltip with an owner hides the bubble
        /// only when that owner matches.
        /// </summary>
        Button tooltipOwner;
        /// <summary>
        /// Cached environment creation shared by every pane; EnvironmentAsync clears it after a
        /// failure so a later pane can retry.
        /// </summary>
        Task<CoreWebView2Environment> environmentTask;
        /// <summary>
        /// closingApproved lets the second Close pass the quit prompt, closing makes late messages
        /// and dialogs bail out during teardown, and dialogOpen keeps ConfirmAsync to one dialog at
        /// a time.
        /// </summary>
        bool listVisible = true, browserIsManage, dialogOpen, closingApproved, closing;
        /// <summary>
        /// Closed browser panes that still have active downloads; they stay alive, hidden, until
        /// ReleaseRetiredBrowsers finds their transfers finished.
        /// </summary>
        readonly List<WebPane> retired = [];

        // =========================
        // Startup
        // =========================
        public MainWindow()
        {
            InitializeComponent();
            // Any failure while configuring the title bar or in SetUp replaces the window content
            // with an error message instead of leaving a half-built window.
            try
            {
                ExtendsContentIntoTitleBar = true;
                SetTitleBar(AppTitleBar);
                AppWindow.TitleBar.ButtonBackgroundColor = Colors.Transparent;
                AppWindow.TitleBar.ButtonInactiveBackgroundColor = Colors.Transparent;
                AppWindow.TitleBar.ButtonForegroundColor = Colors.White;
                AppWindow.TitleBar.ButtonInactiveForegroundColor = Colors.LightGray;
                SetUp();
            }
            catch (Exception exception)
            {
                Root.Children.Clear();
                Root.Children.Add(new TextBlock
                {
                    Text = "Babe could not start.\n" + exception.Message,
                    Margin = new(24),
                    TextWrapping = TextWrapping.Wrap,
                });
            }
        }

        void SetUp()
        {
            shared = new(null);
            // Falls back to the layout with id "four" when the saved id is unknown; Single throws
            // unless exactly one such layout exists, and the constructor's catch then shows the
            // error text.
            layout = shared.Config.Layouts.FirstOrDefault(x => x.Id == preferences.PerformerGridLayout)
                ?? shared.Config.Layouts.Single(x => x.Id == "four");
            // Every session starts on the "followed" category, whatever was shown last time.
            category = shared.Config.Categories.Single(x => x.Id == "followed");
            var nativeHandle = WindowNative.GetWindowHandle(this);
            AppWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, "Babe.ico"));
            placement = new(AppWindow, nativeHandle);
            // Restores the bounds saved while the list was visible; SavePreferences records only
            // non-expanded bounds.
            placement.Restore(preferences.WindowWithList);
            downloads = new(AppWindow.Id, DispatcherQueue);
            // Retired browsers are released through the dispatcher, so the release runs later on
            // the UI thread after this change notification returns.
            downloads.Changed += () =>
            {
                UpdateDownloadsPanel();
                DispatcherQueue.TryEnqueue(ReleaseRetiredBrowsers);
            };
            DownloadList.ItemsSource = downloads.Entries;
            UpdateDownloadsPanel();

            PerformerContainer.Children.Add(panes);
            // Exchanges the positions of the swap source and the chosen target in Panes. For
            // example, with [A,B,C,D], source B and target D, the list becomes [A,D,C,B]. Choosing
            // the source again only clears the selection.
            panes.SwapSelected += target =>
            {
                var source = panes.SwapSource;
                if (source == null)
                    return;
                if (source != target)
                {
                    var sourceIndex = panes.Panes.IndexOf(source);
                    var targetIndex = panes.Panes.IndexOf(target);
                    (panes.Panes[sourceIndex], panes.Panes[targetIndex]) = (panes.Panes[targetIndex], panes.Panes[sourceIndex]);
                }
                panes.SetSwap(null);
            };
            list = NewPane(WebRole.List);
            // Inserted at index 0 so any later children of the container draw above the list page.
            ListContainer.Children.Insert(0, list);
            foreach (var option in shared.Config.Layouts)
            {
                // The Tag keeps the layout option so HighlightChoices can compare its id with the
                // current one.
                var button = ChoiceButton(LayoutIcon(option), option);
                TrackTooltip(button, option.Count == 1 ? "1 Panel" : $"{option.Count} Panels");
                AutomationProperties.SetName(button, $"{option.Count} panes, {option.Columns} columns, {option.Rows} rows");
                button.Click += (_, _) => ChangeLayout(option);
                LayoutChoices.Children.Add(button);
            }
            foreach (var option in shared.Config.Categories)
            {
                var button = ChoiceButton(CategoryIcon(option), option);
                AutomationProperties.SetName(button, option.Title);
                TrackTooltip(button);
                // Switching category moves the highlight, then reloads the list page at the new
                // category URL.
                button.Click += async (_, _) =>
                {
                    category = option;
                    HighlightChoices();
                    await ReloadListAsync();
                };
                CategoryChoices.Children.Add(button);
            }
            // At startup Panes is empty, so the count check in ChangeLayout fails and the panes
            // get built. For example, the "four" layout adds four performer panes.
            ChangeLayout(layout);
            UpdateChrome();
            foreach (var button in new[] { ListButton, SideButton, SupportButton, ManageButton,
                DownloadsButton, BackButton, ForwardButton, ReloadBrowserButton, CloseBrowserButton, CloseDownloadsButton })
                TrackTooltip(button);
            TrackTooltip(ClearFinishedButton, "Clear finished entries without deleting files");
            Root.SizeChanged += (_, e) =>
            {
                HideTooltip();
                // The downloads panel fills the window height minus 56 but never exceeds 440 or
                // falls below zero. For example, a height of 400 gives 344, and 700 gives 440.
                DownloadsPanel.Height = Math.Min(440, Math.Max(0, e.NewSize.Height - 56));
            };
            Activated += (_, e) =>
            {
                if (e.WindowActivationState == WindowActivationState.Deactivated)
                    HideTooltip();
            };
            var escape = new KeyboardAccelerator { Key = VirtualKey.Escape };
            // Marked handled only when an expanded pane was actually collapsed, so otherwise
            // Escape keeps routing normally.
            escape.Invoked += (_, e) => e.Handled = ExitExpandedView();
            Root.KeyboardAccelerators.Add(escape);
            // The callback returns true only when an exit is possible and was queued; the exit
            // itself runs later on the dispatcher.
            keyboard = new(nativeHandle, () => CanExitExpandedView && DispatcherQueue.TryEnqueue(() => ExitExpandedView()));
            Root.Loaded += async (_, _) => await ReloadListAsync();
            AppWindow.Changed += (_, e) =>
            {
                // When the presenter changes while a pane is expanded, the window is not
                // fullscreen and placement reports OwnsFullscreen, the expanded view collapses.
                if (e.DidPresenterChange && panes.Expanded != null && !placement.IsFullscreen && placement.OwnsFullscreen)
                    SetExpanded(null);
            };
            AppWindow.Closing += async (_, e) =>
            {
                // The window closes without a prompt once quitting is approved or when no
                // transfers are running.
                if (closingApproved || !downloads.HasActiveTransfers)
                    return;
                // Cancel must be set before the first await, because the event has already been
                // answered by the time the dialog returns.
                e.Cancel = true;
                if (await ConfirmAsync("Quit Babe?", "Active downloads will be cancelled.", "Quit"))
                {
                    // Set before Close, so this handler lets the resulting second Closing event
                    // through.
                    closingApproved = true;
                    Close();
                }
            };
            Closed += (_, _) =>
            {
                // Set first so message handlers and dialogs ignore anything raised while the panes
                // are disposed.
                closing = true;
                // Saved before placement is disposed, because SavePreferences reads the window
                // bounds from it.
                SavePreferences();
                downloads.Shutdown();
                foreach (var pane in panes.Panes)
                    pane.Dispose();
                list.Dispose();
                browser?.Dispose();
                foreach (var pane in retired)
                    pane.Dispose();
                placement.Dispose();
                keyboard?.Dispose();
            };
        }

        // =========================
        // Navigation
        // =========================
        async Task<CoreWebView2Environment> EnvironmentAsync()
        {
            // The ??= makes concurrent callers share one creation task. The catch clears the cache
            // before rethrowing, so a failed creation is not reused.
            try { return await (environmentTask ??= CreateEnvironmentAsync()); }
            catch { environmentTask = null; throw; }
        }

        static async Task<CoreWebView2Environment> CreateEnvironmentAsync()
        {
            // The WebView2 user data folder sits under the data directory, so the directory is
            // created first.
            Directory.CreateDirectory(Preferences.DataDirectory);
            // The null executable folder selects the installed WebView2 runtime; the argument lets
            // media autoplay without a user gesture.
            return await CoreWebView2Environment.CreateWithOptionsAsync(null,
                System.IO.Path.Combine(Preferences.DataDirectory, "WebView2"), new CoreWebView2EnvironmentOptions
                {
                    AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required",
                });
        }

        WebPane NewPane(WebRole role)
        {
            var pane = new WebPane(role, shared, EnvironmentAsync);
            pane.Message += HandleMessage;
            pane.Navigated += NavigationChanged;
            // Popups are ignored when they come from panes the window no longer shows, such as
            // removed or retired ones. The overlay browser opens its own popups in place. Popups
            // from the list or performer panes open the overlay with manage set, so the list
            // reloads when the overlay closes.
            pane.Popup += (owner, url) =>
            {
                if (owner != browser && owner != list && !panes.Panes.Contains(owner))
                    return;
                var target = SharedWeb.Address(url);
                if (target == null)
                    return;
                if (owner == browser)
                    owner.NavigateAsync(target.AbsoluteUri);
                else
                    _ = OpenBrowserAsync(target.AbsoluteUri, true);
            };
            pane.Download += downloads.Start;
            return pane;
        }

        /// <summary>
        /// Tag holds the layout or category the button selects; HighlightChoices casts it back.
        /// </summary>
        Button ChoiceButton(UIElement icon, object option) => new()
        {
            Style = (Style)Root.Resources["ChromeButton"],
            Content = icon,
            Tag = option,
            Width = 50,
            VerticalAlignment = VerticalAlignment.Stretch,
        };

        UIElement LoadIcon(string key) => (UIElement)((DataTemplate)Root.Resources[key]).LoadContent();

        Path CategoryIcon(Category option)
        {
            // The resource key is built from the id with its first letter capitalised. For
            // example, "followed" gives "CategoryFollowed". The id must be non-empty.
            var icon = (Path)LoadIcon("Category" + char.ToUpperInvariant(option.Id[0]) + option.Id[1..]);
            icon.Width = option.Id == "couple" ? 23 : 17;
            icon.Height = 17;
            icon.Stretch = Stretch.Uniform;
            // The followed and couple icons are filled and the rest are outlines; HighlightChoices
            // uses a null Fill to tell which property to recolour.
            if (option.Id is "followed" or "couple")
                icon.Fill = CategoryIconColor;
            else
            {
                icon.Stroke = CategoryIconColor;
                icon.StrokeThickness = 1.5;
            }
            return icon;
        }

        /// <summary>
        /// Draws one outlined cell per pane, placed row by row. For example, Count 3 with 2 columns
        /// puts index 0 at (0,0), 1 at column 1, and 2 at row 1, column 0, leaving the last cell
        /// empty.
        /// </summary>
        static Grid LayoutIcon(PaneLayout option)
        {
            var icon = new Grid { Width = 16, Height = 16, RowSpacing = 2, ColumnSpacing = 2 };
            for (var column = 0; column < option.Columns; column++)
                icon.ColumnDefinitions.Add(new());
            for (var row = 0; row < option.Rows; row++)
                icon.RowDefinitions.Add(new());
            for (var index = 0; index < option.Count; index++)
            {
                var rect = new Rectangle { Stroke = LayoutIconColor, StrokeThickness = 1, RadiusX = 1, RadiusY = 1 };
                Grid.SetColumn(rect, index % option.Columns);
                Grid.SetRow(rect, index / option.Columns);
                icon.Children.Add(rect);
            }
            return icon;
        }

        /// <summary>
        /// Does nothing while the overlay browser is open. Choosing the current layout with a
        /// matching pane count only reapplies the grid. Any real change collapses expansion, clears
        /// the swap, resizes Panes, persists the choice and tells the list page and each pane.
        /// </summary>
        void ChangeLayout(PaneLayout option)
        {
            if (browser != null)
                return;
            if (option == layout && panes.Panes.Count == option.Count)
            {
                panes.SetLayout(option);
                return;
            }
            SetExpanded(null);
            panes.SetSwap(null);
            layout = option;
            // Panes are trimmed from the end, so the first ones keep their pages. For example,
            // going from four to two removes the third and fourth panes.
            while (panes.Panes.Count > option.Count)
                panes.Remove(panes.Panes[^1]);
            while (panes.Panes.Count < option.Count)
                panes.Add(NewPane(WebRole.Performer));
            panes.SetLayout(option);
            preferences.PerformerGridLayout = option.Id;
            SavePreferences();
            HighlightChoices();
            // The list page receives the new grid size as columns and rows.
            list.InvokeAsync("setGridLayout", option.Columns, option.Rows);
            foreach (var pane in panes.Panes)
                SyncExpanded(pane);
        }

        /// <summary>
        /// Relies on SetUp's button contents: a Grid of Rectangles for layouts and a Path for
        /// categories.
        /// </summary>
        void HighlightChoices()
        {
            foreach (Button button in LayoutChoices.Children)
            {
                var active = ((PaneLayout)button.Tag).Id == layout.Id;
                AutomationProperties.SetItemStatus(button, active ? "Selected" : "");
                foreach (Rectangle child in ((Grid)button.Content).Children)
                    child.Stroke = active ? SelectedIconColor : LayoutIconColor;
            }
            foreach (Button button in CategoryChoices.Children)
            {
                var active = ((Category)button.Tag).Id == category.Id;
                AutomationProperties.SetItemStatus(button, active ? "Selected" : "");
                var icon = (Path)button.Content;
                var color = active ? SelectedIconColor : CategoryIconColor;
                if (icon.Fill != null)
                    icon.Fill = color;
                else
                    icon.Stroke = color;
            }
        }

        async Task ReloadListAsync()
        {
            // The login cover is hidden before navigating; NavigationChanged shows it again if the
            // list lands on a login page.
            LoginCover.Visibility = Visibility.Collapsed;
            await list.NavigateAsync(category.Url);
        }

        void NavigationChanged(WebPane pane)
        {
            if (pane == browser)
            {
                // The address box is left alone while it has focus, so navigation does not
                // overwrite what the user is typing.
                if (AddressBox.FocusState == FocusState.Unfocused)
                    AddressBox.Text = pane.Url;
                BackButton.IsEnabled = pane.Core?.CanGoBack == true;
                ForwardButton.IsEnabled = pane.Core?.CanGoForward == true;
            }
            if (pane != list)
                return;
            // The cover shows only in the followed category, when the list URL is on the site and
            // any path segment is a login word, compared case-insensitively. For example,
            // /auth/Sign-In/ splits into "", "auth", "Sign-In", "" and matches.
            var login = category.Id == "followed" && SharedWeb.SiteUri(pane.Url, out var page)
                && page.AbsolutePath.Split('/').Any(segment => segment.ToLowerInvariant() is
                    "login" or "log-in" or "signin" or "sign-in");
            LoginCover.Visibility = login ? Visibility.Visible : Visibility.Collapsed;
        }

        void HandleMessage(WebPane sender, PageMessage message)
        {
            // The token check drops messages from a document the pane has since navigated away
            // from.
            if (closing || sender.IsDisposed || message.Token != sender.DocumentToken)
                return;
            var payload = message.Payload;
            // Any pane may report layout readiness, but only grid panes are told their expanded
            // state.
            if (message.Type == "babeLayoutReady")
            {
                if (panes.Panes.Contains(sender))
                    SyncExpanded(sender);
                return;
            }
            if (sender == list)
            {
                switch (message.Type)
                {
                    case "listReady" when payload.ValueKind == JsonValueKind.Null:
                        list.InvokeAsync("setGridLayout", layout.Columns, layout.Rows);
                        break;
                    // Needs an object payload with a performer URL and an integer slot inside the
                    // grid, and no open browser. For example, slot 2 with four panes loads the
                    // third pane.
                    case "openPerformer" when payload.ValueKind == JsonValueKind.Object
                        && payload.TryGetProperty("url", out var url)
                        && url.ValueKind == JsonValueKind.String
                        && SharedWeb.PerformerUri(url.GetString(), out var performer)
                        && payload.TryGetProperty("slot", out var slotValue)
                        && slotValue.ValueKind == JsonValueKind.Number
                        && slotValue.TryGetInt32(out var slot)
                        && slot is >= 0 && slot < panes.Panes.Count && browser == null:
                        panes.Panes[slot].NavigateAsync(performer.AbsoluteUri);
                        break;
                    // ListPageUri checks the requested page against the current list URL and the
                    // category URL before the list navigates.
                    case "openListPage" when payload.ValueKind == JsonValueKind.String
                        && SharedWeb.ListPageUri(payload.GetString(), list.Url, category.Url, out var page):
                        list.NavigateAsync(page.AbsoluteUri);
                        break;
                }
                return;
            }
            // The remaining messages count only from grid panes currently showing a performer
            // page; address is that page's URL.
            if (!panes.Panes.Contains(sender) || !SharedWeb.PerformerUri(sender.Url, out var address))
                return;
            // True mutes the other panes and expands the sender; false collapses only when the
            // sender is the expanded pane.
            if (message.Type == "babeExpand" && payload.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                if (payload.GetBoolean())
                {
                    MuteOthers(sender);
                    SetExpanded(sender);
                }
                else if (panes.Expanded == sender)
                    SetExpanded(null);
                return;
            }
            // The unfollow request must name the pane's current document; the token is passed on
            // so the confirmation can be checked again afterwards.
            if (message.Type == "babeConfirmUnfollow" && payload.ValueKind == JsonValueKind.String
                && SharedWeb.SameDocument(payload.GetString(), sender.Url))
            {
                _ = ConfirmUnfollowAsync(sender, address.AbsoluteUri, message.Token);
                return;
            }
            // Every message below takes a null payload only.
            if (payload.ValueKind != JsonValueKind.Null)
                return;
            switch (message.Type)
            {
                // The sender is unmuted only while no overlay browser is open; otherwise it is
                // muted too, like the others.
                case "babeUnmute":
                    MuteOthers(sender);
                    if (browser == null && sender.Core != null)
                        sender.Core.IsMuted = false;
                    else
                        sender.Mute();
                    break;
                case "babeFullscreen":
                    MuteOthers(sender);
                    // Saved before entering fullscreen, so the stored bounds are the normal window
                    // bounds.
                    SavePreferences();
                    placement.EnterFullscreen();
                    SetExpanded(sender);
                    break;
                case "babeClose" when panes.Expanded == null:
                {
                    // Keep the removed pane's place; replacing it with only Add would move it.
                    var index = panes.Panes.IndexOf(sender);
                    // A removed swap source has no selection anywhere to clean up afterward.
                    panes.SetSwap(null);
                    panes.Remove(sender);
                    // The replacement is added, then moved to the freed index. For example,
                    // closing B in [A,B,C,D] gives [A,C,D], then [A,C,D,R], then [A,R,C,D].
                    var replacement = NewPane(WebRole.Performer);
                    panes.Add(replacement);
                    panes.Panes.Remove(replacement);
                    panes.Panes.Insert(index, replacement);
                    panes.Refresh();
                    break;
                }
                // Toggles the sender as swap source; swapping needs a non-expanded grid with more
                // than one pane.
                case "babeSwap" when panes.Expanded == null && layout.Count > 1:
                    panes.SetSwap(panes.SwapSource == sender ? null : sender);
                    break;
                case "babeRecordings":
                    // The performer path is trimmed of slashes and escaped before it is appended
                    // to the base URL. For example, "/name/" appends "name", and any inner slash
                    // becomes %2F.
                    _ = OpenBrowserAsync(shared.Config.RecordingsBaseURL + Uri.EscapeDataString(address.AbsolutePath.Trim('/')), false);
                    break;
            }
        }

        /// <summary>
        /// Passing null mutes every grid pane.
        /// </summary>
        void MuteOthers(WebPane except)
        {
            foreach (var pane in panes.Panes)
                if (pane != except)
                    pane.Mute();
        }

        void SetExpanded(WebPane pane)
        {
            // Setting the same pane again is a no-op, so the window and fullscreen state are not
            // touched.
            if (pane == panes.Expanded)
                return;
            if (pane != null)
                SavePreferences();   // Normal bounds before the sidebar is hidden.
            else
                placement.ExitFullscreen();
            panes.SetSwap(null);
            panes.Expanded = pane;
            // Placement is told before the grid refreshes and the chrome hides the toolbar and
            // sidebar.
            placement.Expand(pane != null);
            panes.Refresh();
            UpdateChrome();
            foreach (var target in panes.Panes)
                SyncExpanded(target);
        }

        /// <summary>
        /// Tells the pane whether it is the expanded one and whether the grid has more than one
        /// pane.
        /// </summary>
        void SyncExpanded(WebPane pane) =>
            pane.InvokeAsync("setExpanded", panes.Expanded == pane, layout.Count > 1);

        async Task ConfirmUnfollowAsync(WebPane pane, string url, string token)
        {
            // The pane may have closed or navigated while the dialog was open, so its disposal,
            // document token and URL are checked again before the page is told to unfollow.
            if (await ConfirmAsync("Unfollow performer?", "Unfollow " + new Uri(url).AbsolutePath.Trim('/') + "?", "Unfollow")
                && !pane.IsDisposed && pane.DocumentToken == token && SharedWeb.SameDocument(pane.Url, url))
                await pane.InvokeAsync("confirmUnfollow");
        }

        async Task<bool> ConfirmAsync(string title, string text, string approve)
        {
            // Returns false without showing anything while another dialog is open or the window is
            // closing, since WinUI allows only one ContentDialog open at a time.
            if (dialogOpen || closing)
                return false;
            dialogOpen = true;
            try
            {
                var dialog = new ContentDialog
                {
                    XamlRoot = Root.XamlRoot,
                    RequestedTheme = ElementTheme.Dark,
                    Title = title,
                    Content = text,
                    PrimaryButtonText = approve,
                    CloseButtonText = "Cancel",
                    DefaultButton = ContentDialogButton.Close,
                };
                return await dialog.ShowAsync() == ContentDialogResult.Primary;
            }
            finally { dialogOpen = false; }
        }

        async Task OpenBrowserAsync(string url, bool manage)
        {
            // Invalid addresses are ignored; every grid pane is muted before the overlay shows.
            if (closing || SharedWeb.Address(url) == null)
                return;
            MuteOthers(null);
            panes.SetSwap(null);
            if (browser != null)
            {
                // The manage flag is sticky: once any navigation in this overlay asked for it,
                // closing the overlay reloads the list.
                browserIsManage |= manage;
                await browser.NavigateAsync(url);
                return;
            }
            // Expansion is collapsed first, because the overlay and an expanded pane are never
            // shown together.
            SetExpanded(null);
            browserIsManage = manage;
            browser = NewPane(WebRole.Browser);
            AddressBox.Text = url;
            AddressError.Visibility = Visibility.Collapsed;
            BackButton.IsEnabled = ForwardButton.IsEnabled = false;
            BrowserContainer.Children.Add(browser);
            BrowserOverlay.Visibility = Visibility.Visible;
            UpdateChrome();
            await browser.NavigateAsync(url);
        }

        void CloseBrowser()
        {
            if (browser == null)
                return;
            var closed = browser;
            browser = null;   // Detach first so close events cannot reopen an overlay.
            // The closed browser is stopped and muted first, whether or not it is kept alive.
            closed.Core?.Stop();
            if (closed.Core != null)
                closed.Core.IsMuted = true;
            BrowserContainer.Children.Remove(closed);
            // A browser with running downloads is moved to the hidden RetiredBrowsers container
            // and blanked rather than disposed, so its transfers can finish.
            if (downloads.HasActive(closed))
            {
                retired.Add(closed);
                RetiredBrowsers.Children.Add(closed);
                closed.Core?.Navigate("about:blank");
            }
            else
                closed.Dispose();
            BrowserOverlay.Visibility = Visibility.Collapsed;
            UpdateChrome();
            // Reloads the list when the overlay was used for management, so changes made there
            // appear.
            if (browserIsManage)
                _ = ReloadListAsync();
            browserIsManage = false;
        }

        void ReleaseRetiredBrowsers()
        {
            // ToArray takes a snapshot, so removing entries from retired does not disturb the
            // enumeration.
            foreach (var pane in retired.Where(pane => !downloads.HasActive(pane)).ToArray())
            {
                RetiredBrowsers.Children.Remove(pane);
                retired.Remove(pane);
                pane.Dispose();
            }
        }

        // =========================
        // UI
        // =========================
        void TrackTooltip(Button button, string label = null)
        {
            button.PointerEntered += (_, _) =>
            {
                // Disabled buttons show no tooltip.
                if (!button.IsEnabled)
                    return;
                tooltipOwner = button;
                TooltipLabel.Text = label ?? AutomationProperties.GetName(button);
                TooltipBubble.Visibility = Visibility.Visible;
                // The bubble is measured right after becoming visible so DesiredSize holds its
                // width for placement.
                TooltipBubble.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
                var point = button.TransformToVisual(Root).TransformPoint(new(0, 0));
                var width = TooltipBubble.DesiredSize.Width;
                var x = point.X + (button.ActualWidth - width) / 2;
                // Centred under the button and clamped 4 pixels inside the window. For example,
                // with a root width of 800 and a bubble width of 100, an x of 750 clamps to 696.
                Canvas.SetLeft(TooltipBubble, Math.Clamp(x, 4, Math.Max(4, Root.ActualWidth - width - 4)));
                Canvas.SetTop(TooltipBubble, point.Y + button.ActualHeight + 3);
            };
            // Each handler passes its own button, so leaving one button cannot hide a tooltip
            // another button has since claimed.
            button.PointerExited += (_, _) => HideTooltip(button);
            button.PointerCanceled += (_, _) => HideTooltip(button);
            button.Click += (_, _) => HideTooltip(button);
            button.Unloaded += (_, _) => HideTooltip(button);
        }
        void HideTooltip(Button owner = null)
        {
            // Called without an owner, for example on resize or deactivation, the bubble is hidden
            // unconditionally.
            if (owner != null && owner != tooltipOwner)
                return;
            tooltipOwner = null;
            TooltipBubble.Visibility = Visibility.Collapsed;
        }

        // =========================
        // Chrome and preferences
        // =========================
        void UpdateChrome()
        {
            HideTooltip();
            var expanded = panes.Expanded != null;
            // The sidebar shows only when the list is toggled on and no pane is expanded.
            var sidebarVisible = listVisible && !expanded;
            ToolbarBar.Visibility = expanded ? Visibility.Collapsed : Visibility.Visible;
            Sidebar.Visibility = sidebarVisible ? Visibility.Visible : Visibility.Collapsed;
            // Only the column on the list's side is 301 wide; both columns are zero while the
            // sidebar is hidden.
            LeftColumn.Width = new(sidebarVisible && !preferences.IsListOnRight ? 301 : 0);
            RightColumn.Width = new(sidebarVisible && preferences.IsListOnRight ? 301 : 0);
            Grid.SetColumn(Sidebar, preferences.IsListOnRight ? 2 : 0);
            Sidebar.BorderThickness = preferences.IsListOnRight ? new(1, 0, 0, 0) : new(0, 0, 1, 0);
            var right = preferences.IsListOnRight;
            // The toolbar moves to the title-bar header on the list's side, and only when it is
            // not already there.
            if (right && AppTitleBar.RightHeader == null)
            {
                AppTitleBar.LeftHeader = null;
                AppTitleBar.RightHeader = Toolbar;
            }
            else if (!right && AppTitleBar.LeftHeader == null)
            {
                AppTitleBar.RightHeader = null;
                AppTitleBar.LeftHeader = Toolbar;
            }
            var controls = new[] { ListButton, SideButton, SupportButton, ManageButton, DownloadsButton };
            for (var index = 0; index < controls.Length; index++)
            {
                // On the right side the order is mirrored. For example, with five controls,
                // ListButton gets column and tab index 4 instead of 0.
                var order = right ? controls.Length - index - 1 : index;
                Grid.SetColumn(controls[index], order);
                controls[index].TabIndex = order;
            }
            DownloadsPanel.HorizontalAlignment = preferences.IsListOnRight
                ? HorizontalAlignment.Right : HorizontalAlignment.Left;
            var normal = browser == null;
            // While the overlay browser is open, list, side, support, manage, layout and category
            // buttons are disabled; the downloads button stays enabled.
            ListButton.IsEnabled = SideButton.IsEnabled = normal;
            SupportButton.IsEnabled = ManageButton.IsEnabled = normal;
            foreach (Button button in LayoutChoices.Children.OfType<Button>().Concat(CategoryChoices.Children.OfType<Button>()))
                button.IsEnabled = normal;
            ListButton.Content = LoadIcon(right ? "SidebarRightIcon" : "SidebarLeftIcon");
            SideButton.Content = LoadIcon(right ? "SidebarLeftIcon" : "SidebarRightIcon");
            AutomationProperties.SetName(ListButton, listVisible ? "Hide List" : "Show List");
            AutomationProperties.SetName(SideButton, right ? "Left List" : "Right List");
        }

        void SavePreferences()
        {
            // Nothing is saved before placement exists.
            if (placement == null)
                return;
            // Bounds are recorded only outside the expanded view; a null from NormalizedBounds
            // keeps the previously stored bounds.
            if (panes.Expanded == null)
            {
                var bounds = placement.NormalizedBounds(listVisible, preferences.IsListOnRight);
                if (bounds != null)
                    preferences.WindowWithList = bounds;
            }
            try { preferences.Save(); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { /* the session remains usable */ }
        }

        void ToggleList()
        {
            // The list cannot be toggled while the overlay browser is open or a pane is expanded.
            if (browser != null || panes.Expanded != null)
                return;
            listVisible = !listVisible;
            // Placement adjusts the window for the sidebar before the chrome updates.
            placement.ToggleSidebar(listVisible, preferences.IsListOnRight);
            UpdateChrome();
        }

        void ToggleDownloads() =>
            DownloadsPanel.Visibility = DownloadsPanel.Visibility == Visibility.Visible
                ? Visibility.Collapsed : Visibility.Visible;

        void UpdateDownloadsPanel()
        {
            var empty = downloads.Entries.Count == 0;
            EmptyDownloads.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
            DownloadList.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
            // Clear finished is enabled when at least one entry is no longer active.
            ClearFinishedButton.IsEnabled = downloads.Entries.Any(entry => !entry.Active);
        }

        void RevealDownload_Loaded(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            // Unsubscribed so tooltip handlers are attached once, even if the button loads again.
            button.Loaded -= RevealDownload_Loaded;
            TrackTooltip(button);
        }

        /// <summary>
        /// The expanded view can be left only while no dialog is open, the window is not closing
        /// and some pane is expanded.
        /// </summary>
        bool CanExitExpandedView => !dialogOpen && !closing && panes.Expanded != null;
        bool ExitExpandedView()
        {
            if (!CanExitExpandedView)
                return false;
            SetExpanded(null);
            return true;
        }

        // =========================
        // User actions
        // =========================
        void Support_Click(object sender, RoutedEventArgs e) => _ = OpenBrowserAsync("https://www.reddit.com/r/example_support/", false);
        /// <summary>
        /// Opened in manage mode, so the list reloads when this overlay closes.
        /// </summary>
        void Manage_Click(object sender, RoutedEventArgs e) => _ = OpenBrowserAsync(shared.Config.ManagementURL, true);
        void Downloads_Click(object sender, RoutedEventArgs e) => ToggleDownloads();
        void ToggleList_Click(object sender, RoutedEventArgs e) => ToggleList();
        void ToggleSide_Click(object sender, RoutedEventArgs e)
        {
            // Flips the list side, rearranges the chrome, then persists the choice.
            preferences.IsListOnRight = !preferences.IsListOnRight;
            UpdateChrome();
            SavePreferences();
        }

        /// <summary>
        /// The browser moves back or forward only when it exists and has history in that direction.
        /// </summary>
        void Back_Click(object sender, RoutedEventArgs e) { if (browser?.Core?.CanGoBack == true) browser.Core.GoBack(); }
        void Forward_Click(object sender, RoutedEventArgs e) { if (browser?.Core?.CanGoForward == true) browser.Core.GoForward(); }
        void ReloadBrowser_Click(object sender, RoutedEventArgs e) => _ = browser?.ReloadAsync();
        void CloseBrowser_Click(object sender, RoutedEventArgs e) => CloseBrowser();
        void Address_KeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Only Enter is handled, and only while the overlay browser is open.
            if (e.Key != VirtualKey.Enter || browser == null)
                return;
            // Valid input is replaced by its normalised absolute URL and loaded; invalid input
            // shows the error without navigating. Either way the key is marked handled.
            var url = SharedWeb.Address(AddressBox.Text);
            if (url != null)
            {
                AddressError.Visibility = Visibility.Collapsed;
                browser.View.Focus(FocusState.Programmatic);
                AddressBox.Text = url.AbsoluteUri;
                _ = browser.NavigateAsync(url.AbsoluteUri);
            }
            else AddressError.Visibility = Visibility.Visible;
            e.Handled = true;
        }

        void Address_LostFocus(object sender, RoutedEventArgs e)
        {
            // Leaving the box restores the browser's current URL and drops any unsubmitted edit,
            // because NavigationChanged skips updates while the box has focus.
            if (browser?.Url is { Length: > 0 })
                AddressBox.Text = browser.Url;
        }

        void ClearDownloads_Click(object sender, RoutedEventArgs e) => downloads.ClearFinished();
        void CloseDownloads_Click(object sender, RoutedEventArgs e) => DownloadsPanel.Visibility = Visibility.Collapsed;
        void ShowDownload_Click(object sender, RoutedEventArgs e)
        {
            // The clicked element's DataContext is the download entry of the row the button
            // belongs to.
            if ((sender as FrameworkElement)?.DataContext is DownloadEntry entry)
                entry.ShowInExplorer();
        }
    }
}
