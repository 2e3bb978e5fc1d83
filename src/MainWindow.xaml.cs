/*
 * Runs the launcher's main window. On load it fetches news in the background while RunStartupAsync
 * self-updates, syncs client files against the manifest, checks the required packs and enables
 * Play. The shared flags _syncing and _ready, together with the SyncPauseGate, decide what the
 * Retry row does: pause or resume during a sync, or start a new cycle when idle, never while
 * client windows are open. LocalizationService.LanguageChanged feeds ApplyUiLanguage, which
 * relabels every control and reloads news. One CancellationTokenSource, cancelled when the window
 * closes, ends all pending work; link buttons go through an allowlist before opening.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Ralnodor.Launcher.Config;
using Ralnodor.Launcher.Services;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Cursors = System.Windows.Input.Cursors;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Orientation = System.Windows.Controls.Orientation;
using Stretch = System.Windows.Media.Stretch;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace Ralnodor.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Static brushes shared by every generated label and tab; they are frozen in the constructor
    /// before any label is built.
    /// </summary>
    private static readonly SolidColorBrush CreamFg = new(Color.FromRgb(0xDA, 0xC0, 0xA3));
    private static readonly SolidColorBrush DarkFg = new(Color.FromRgb(0x1A, 0x12, 0x0C));
    /// <summary>
    /// Glyph code points drawn by IconLabel in an icon font, one per action button; RetryButton
    /// switches among the last three.
    /// </summary>
    private const string IconSettings     = "\uE713";
    private const string IconGlobe        = "\uE774";
    private const string IconForum        = "\uE8F2";
    private const string IconItemshop     = "\uE719";
    private const string IconCloseGame    = "\uE89F";
    private const string IconPlay         = "\uE768";
    private const string IconPause        = "\uE769";
    private const string IconRetry        = "\uE72C";   // circling arrow for Retry
    /// <summary>
    /// Services created once per window; every async call below passes _cts.Token, so closing the
    /// window stops them together.
    /// </summary>
    private readonly PatchSyncService _patch = new();
    private readonly LaunchTokenService _token = new();
    private readonly NewsService _news = new();
    private readonly LocalizationService _loc = new();
    private readonly SyncPauseGate _pause = new();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Category filter: -1 or any negative value shows every article, and any other value must
    /// equal NewsItem.Category.
    /// </summary>
    private int _selectedCategoryId = -1;
    private List<NewsItem> _allArticles = new();
    private List<NewsCategory> _categories = NewsService.DefaultCategories();
    /// <summary>
    /// Fallback forum address, replaced whenever a loaded feed supplies a non-blank ForumUrl.
    /// </summary>
    private string _forumUrl = AppConfig.ForumUrl;
    /// <summary>
    /// _ready gates Play, and _syncing turns Retry into Pause/Resume and blocks a second
    /// RunStartupAsync; _vcPromptShown limits the runtime prompt to one showing per window.
    /// </summary>
    private bool _ready;
    private bool _syncing;
    private bool _vcPromptShown;
    /// <summary>
    /// Article currently shown in the detail view, cleared by ShowNewsList; the open-site button
    /// reads its Url.
    /// </summary>
    private NewsItem? _openArticle;

    public MainWindow()
    {
        InitializeComponent();
        // Freezing makes the shared brushes read-only; it must happen before IconLabel or LangRow
        // assign them.
        CreamFg.Freeze();
        DarkFg.Freeze();

        // Subscribing before the first ApplyUiLanguage means every later SetLanguage call relabels
        // the whole window through this handler.
        _loc.LanguageChanged += ApplyUiLanguage;
        BuildLangPopup();
        RefreshLangToggle();
        ApplyUiLanguage();

        // News loading is fire-and-forget so a slow or failing feed never delays the update cycle,
        // which is awaited.
        Loaded += async (_, _) =>
        {
            _ = LoadNewsAsync();
            await RunStartupAsync();
        };
        // Any pause is lifted before the shared token is cancelled, so a sync held paused is not
        // left waiting while the window closes.
        Closing += (_, _) =>
        {
            _pause.Resume();
            _cts.Cancel();
        };
    }

    /// <summary>
    /// Builds one button per supported language, in LanguageOrder, each tagged with its code for
    /// LangItem_OnClick.
    /// </summary>
    private void BuildLangPopup()
    {
        LangPopupList.Children.Clear();
        foreach (var code in LocalizationService.LanguageOrder)
        {
            var btn = new Button
            {
                Tag = code,
                Cursor = Cursors.Hand,
                Height = 28,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(8, 0, 8, 0),
                Content = LangRow(code, forPopup: true)
            };
            btn.Click += LangItem_OnClick;
            LangPopupList.Children.Add(btn);
        }
    }

    private void RefreshLangToggle()
    {
        LangToggleButton.Content = LangRow(_loc.Language, forPopup: false);
    }

    // flag + upper-case code, centred for the closed toggle, left-aligned for popup rows
    private static StackPanel LangRow(string code, bool forPopup)
    {
        // The closed toggle centres its row, while popup rows align left so flags line up down the
        // list.
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = forPopup
                ? HorizontalAlignment.Left
                : HorizontalAlignment.Center
        };
        // If the flag image cannot be created, the exception is swallowed and the row shows only
        // the upper-case code.
        try
        {
            var img = new System.Windows.Controls.Image
            {
                Width = 20,
                Height = 20,
                Margin = new Thickness(0, 0, 5, 0),
                Stretch = Stretch.Uniform,
                Source = new BitmapImage(
                    new Uri($"pack://application:,,,/Assets/flags/{code.ToLowerInvariant()}.png",
                        UriKind.Absolute))
            };
            panel.Children.Add(img);
        }
        catch
        {
        }

        panel.Children.Add(new TextBlock
        {
            Text = code.ToUpperInvariant(),
            Foreground = CreamFg,
            VerticalAlignment = VerticalAlignment.Center,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold
        });
        return panel;
    }

    private void LangToggleButton_OnClick(object sender, RoutedEventArgs e)
    {
        LangPopup.IsOpen = !LangPopup.IsOpen;
    }

    private void LangItem_OnClick(object sender, RoutedEventArgs e)
    {
        // Only buttons tagged with a language code by BuildLangPopup are handled.
        if (sender is not Button { Tag: string code })
        {
            return;
        }

        // The popup closes on every pick; re-selecting the current language (case-insensitive)
        // changes nothing else.
        LangPopup.IsOpen = false;
        if (string.Equals(code, _loc.Language, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // SetLanguage raises LanguageChanged, which runs ApplyUiLanguage to relabel the rest of
        // the window.
        _loc.SetLanguage(code);
        RefreshLangToggle();
    }

    /// <summary>
    /// Relabels every static text and button from the current language; runs once from the
    /// constructor and again on each language change.
    /// </summary>
    private void ApplyUiLanguage()
    {
        Title = _loc.T("window_title");
        CaptionTitleText.Text = Title;
        HeaderTitleText.Text = _loc.T("header_title");
        VersionText.Text = _loc.T("version_fmt", AppConfig.LauncherVersion, AppConfig.ClientAppVersion);

        NewsHeadingText.Text = _loc.T("news_heading");
        NewsBackButton.Content = _loc.T("news_back");
        NewsOpenSiteButton.Content = _loc.T("news_open_site");

        RefreshLangToggle();
        ApplyButtonLabels();

        // Tabs are rebuilt so categories without a feed label pick up the new language through
        // CategoryLabel.
        BuildCategoryTabs(_categories);
        // Before the window has loaded, the Loaded handler fetches news itself; afterwards the
        // feed is reloaded in the new language, deferred through the dispatcher so it runs after
        // this handler.
        if (IsLoaded)
        {
            _ = Dispatcher.InvokeAsync(async () => await LoadNewsAsync());
        }

        // The starting message is written only while idle, not ready and with no detail shown, so
        // progress, ready or error text is never overwritten by a relabel.
        if (!_syncing && !_ready && string.IsNullOrWhiteSpace(DetailText.Text))
        {
            StatusText.Text = _loc.T("status_starting");
        }
    }

    private void ApplyButtonLabels()
    {
        ConfigButton.Content = IconLabel(IconSettings, _loc.T("btn_config"));
        WebsiteButton.Content = IconLabel(IconGlobe, _loc.T("btn_site"));
        ForumButton.Content = IconLabel(IconForum, _loc.T("btn_forum"));
        ItemshopButton.Content = IconLabel(IconItemshop, _loc.T("btn_itemshop"));
        CloseGameButton.Content = IconLabel(IconCloseGame, _loc.T("btn_close_game"));
        PlayButton.Content = IconLabel(IconPlay, _loc.T("btn_play"));
        // The Retry row is relabelled separately because its glyph and text depend on sync and
        // pause state.
        UpdateSyncActionButton();
    }

    /// <summary>
    /// Retry row becomes Pause while an update is in progress and shows the play
    /// glyph while paused. Unless an update is actively running, it stays greyed
    /// while game clients are open, so the update step never races against changing
    /// or locked exe/dll files.
    /// </summary>
    private void UpdateSyncActionButton()
    {
        // Three states: paused during a sync shows the play glyph with the retry label, running
        // shows Pause, and idle shows Retry.
        if (_syncing && _pause.IsPaused)
        {
            RetryButton.Content = IconLabel(IconPlay, _loc.T("btn_retry"));
        }
        else if (_syncing)
        {
            RetryButton.Content = IconLabel(IconPause, _loc.T("btn_pause"));
        }
        else
        {
            RetryButton.Content = IconLabel(IconRetry, _loc.T("btn_retry"));
        }
        RefreshRetryEnabled();
    }

    /// <summary>
    /// True when at least one running game client is counted from the client directory.
    /// </summary>
    private bool ClientWindowsOpen() =>
        GameProcessLauncher.CountFromClientDir(AppConfig.ClientDir) > 0;

    /// <summary>
    /// While a sync is actively running the button is always enabled so it can be paused; when idle
    /// or paused it is disabled whenever a client is open. Example: paused with one client open
    /// leaves it disabled, so resuming waits until that client closes.
    /// </summary>
    private void RefreshRetryEnabled()
    {
        if (_syncing && !_pause.IsPaused)
        {
            RetryButton.IsEnabled = true;
            return;
        }
        RetryButton.IsEnabled = !ClientWindowsOpen();
    }

    // glyph in a fixed-width left column so every visible row's text starts
    // at the same x; the text sits right next to its own glyph.
    private static Grid IconLabel(string glyph, string text, bool dark = false)
    {
        // The dark flag picks the dark foreground instead of cream for both glyph and text.
        var fg = dark ? DarkFg : CreamFg;
        var grid = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch };
        // Column 0 is a fixed 22-unit glyph column and column 1 takes the remaining width, which
        // keeps text edges aligned across rows.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var glyphText = new TextBlock
        {
            Text = glyph,
            FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"),
            FontSize = 14,
            Foreground = fg,
            Width = 22,
            TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        var label = new TextBlock
        {
            Text = text,
            Margin = new Thickness(10, 0, 0, 0),
            Foreground = fg,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            TextAlignment = TextAlignment.Left
        };
        Grid.SetColumn(glyphText, 0);
        Grid.SetColumn(label, 1);
        grid.Children.Add(glyphText);
        grid.Children.Add(label);
        return grid;
    }

    /// <summary>
    /// Loads the feed for the current language, then rebuilds tabs, filter and list view from it.
    /// </summary>
    private async Task LoadNewsAsync()
    {
        try
        {
            var feed = await _news.LoadFeedAsync(_loc.Language, _cts.Token);
            if (!string.IsNullOrWhiteSpace(feed.ForumUrl))
            {
                _forumUrl = feed.ForumUrl;
            }

            // Articles with a blank title are dropped, and a missing article list becomes empty
            // rather than null.
            _allArticles = feed.Articles?.Where(a => !string.IsNullOrWhiteSpace(a.Title)).ToList() ?? new();
            // A feed with no categories falls back to the built-in defaults so the tab bar is
            // never empty.
            _categories = feed.Categories is { Count: > 0 }
                ? feed.Categories
                : NewsService.DefaultCategories();

            BuildCategoryTabs(_categories);
            ApplyCategoryFilter();
            ShowNewsList();
        }
        catch
        {
            // Any failure, including cancellation on close, resets to default tabs and an empty
            // list; the current list/detail view is left as it is.
            _categories = NewsService.DefaultCategories();
            BuildCategoryTabs(_categories);
            _allArticles = new List<NewsItem>();
            ApplyCategoryFilter();
        }
    }

    // Tabs are rebuilt from scratch each time the categories change
    private void BuildCategoryTabs(IReadOnlyList<NewsCategory> categories)
    {
        // Each tab's Tag holds the integer category id that CategoryTab_OnClick and
        // HighlightSelectedTab read back.
        CategoryTabs.Children.Clear();
        foreach (var cat in categories)
        {
            // A feed label wins; a blank label falls back to the localized name for the id.
            var label = string.IsNullOrWhiteSpace(cat.Label) ? _loc.CategoryLabel(cat.Id) : cat.Label;
            var tab = new Button
            {
                Content = label,
                Tag = cat.Id,
                Style = (Style)FindResource("TabButton")
            };
            tab.Click += CategoryTab_OnClick;
            CategoryTabs.Children.Add(tab);
        }

        // The highlight is re-applied because fresh buttons start with the style's inactive
        // colours.
        HighlightSelectedTab();
    }

    private void CategoryTab_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: int catId })
        {
            return;
        }

        // Selecting a tab also returns from the detail view to the filtered list.
        _selectedCategoryId = catId;
        HighlightSelectedTab();
        ApplyCategoryFilter();
        ShowNewsList();
    }

    private void HighlightSelectedTab()
    {
        // Brushes are created on each call; the selected tab gets the accent background and dark
        // text.
        var accent = new SolidColorBrush(Color.FromRgb(0xF7, 0x95, 0x4C));
        var inactive = new SolidColorBrush(Color.FromRgb(0x35, 0x24, 0x18));
        var fgOff = new SolidColorBrush(Color.FromRgb(0xC5, 0xAC, 0x90));

        foreach (var tab in CategoryTabs.Children.OfType<Button>())
        {
            // A tab is highlighted only when its id equals _selectedCategoryId, so the initial -1
            // lights a tab only if some category uses that id.
            var isOn = tab.Tag is int tagId && tagId == _selectedCategoryId;
            tab.Background = isOn ? accent : inactive;
            tab.Foreground = isOn ? DarkFg : fgOff;
            if (tab.Tag is int cid)
            {
                var cat = _categories.FirstOrDefault(c => c.Id == cid);
                // Labels are refreshed here too, using the same feed-label-then-localized rule as
                // BuildCategoryTabs.
                tab.Content = cat != null && !string.IsNullOrWhiteSpace(cat.Label) ? cat.Label : _loc.CategoryLabel(cid);
            }
        }
    }

    private void ApplyCategoryFilter()
    {
        IEnumerable<NewsItem> filtered = _allArticles;
        if (_selectedCategoryId >= 0)  // -1 = All
        {
            // Example: with _selectedCategoryId 2, only articles whose Category is 2 remain.
            filtered = filtered.Where(a => a.Category == _selectedCategoryId);
        }

        // ToList snapshots the result so the list does not re-run the filter against a later
        // selection.
        NewsList.ItemsSource = filtered.ToList();
    }

    private void ShowNewsList()
    {
        // The list is made visible before the selection is cleared, and clearing it lets the same
        // article be opened again.
        NewsDetailView.Visibility = Visibility.Collapsed;
        NewsListView.Visibility = Visibility.Visible;
        _openArticle = null;
        NewsList.SelectedItem = null;
    }

    private void ShowNewsDetail(NewsItem item)
    {
        _openArticle = item;
        // The date, when present, goes on a second line under the title.
        NewsDetailTitle.Text = string.IsNullOrWhiteSpace(item.Date)
            ? item.Title
            : item.Title + "\n" + item.Date;
        // A blank body falls back to the excerpt, and the open-site button is enabled only when
        // the article has a URL.
        NewsDetailBody.Text = string.IsNullOrWhiteSpace(item.Body) ? item.Excerpt : item.Body;
        NewsOpenSiteButton.IsEnabled = !string.IsNullOrWhiteSpace(item.Url);
        NewsListView.Visibility = Visibility.Collapsed;
        NewsDetailView.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// One update cycle: self-update, manifest, file sync, local bootstrap, pack checks, then
    /// ready. The _syncing guard makes overlapping calls return at once.
    /// </summary>
    private async Task RunStartupAsync()
    {
        if (_syncing)
        {
            return;
        }

        _syncing = true;
        _ready = false;
        _pause.Resume();  // always start a fresh (unpaused) cycle
        // Play and Config stay disabled until every check below has passed.
        PlayButton.IsEnabled = false;
        ConfigButton.IsEnabled = false;
        UpdateSyncActionButton();

        try
        {
            // Both folders are created up front; CreateDirectory does nothing when they already
            // exist.
            Directory.CreateDirectory(AppConfig.ClientDir);
            Directory.CreateDirectory(AppConfig.RoamingRoot);

            // Progress<T> captures the UI synchronization context here, so these callbacks run on
            // the UI thread and may touch controls.
            var launcherProgress = new Progress<string>(s =>
            {
                StatusText.Text = s;
                DetailText.Text = s;
            });

            // A true result means the launcher updated itself, so the app shuts down; the return
            // still runs the finally block.
            if (await LauncherSelfUpdate.TryUpdateAsync(launcherProgress, _cts.Token, _loc))
            {
                Application.Current.Shutdown();
                return;
            }

            StatusText.Text = _loc.T("status_loading_list");
            var entries = await _patch.LoadManifestAsync(_cts.Token);
            // The file count goes into both lines before the sync reports its first progress.
            DetailText.Text = _loc.T("status_files_count", entries.Count);
            StatusText.Text = _loc.T("status_checking_files", entries.Count);

            var progress = new Progress<PatchProgress>(p =>
            {
                if (_pause.IsPaused)
                {
                    return;  // paused: leave the last visible status untouched
                }

                StatusText.Text = p.Status;
                OverallBar.Value = p.OverallPercent;
                PercentText.Text = $"{p.OverallPercent:0}%";
                if (!string.IsNullOrEmpty(p.CurrentFile))
                {
                    DetailText.Text = p.CurrentFile;
                }
            });

            // The pause gate is handed to the sync, and the pause button controls it through
            // _pause.
            await _patch.SyncAsync(AppConfig.ClientDir, entries, progress, _cts.Token, _pause);
            // Local files are ensured after the sync and before the pack checks, which can then
            // throw for anything still missing.
            ClientBootstrap.EnsureLocalFiles(AppConfig.ClientDir);

            ValidatePlayableLocalized();

            var playExe = Path.Combine(AppConfig.ClientDir, AppConfig.GameBinaryName);
            if (!File.Exists(playExe))
            {
                throw new FileNotFoundException(_loc.T("err_missing_game", AppConfig.GameBinaryName), playExe);
            }

            StatusText.Text = _loc.T("status_ready");
            DetailText.Text = "";
            OverallBar.Value = 100;
            PercentText.Text = "100%";
            _ready = true;
            PlayButton.IsEnabled = true;
            // Config is enabled only when config.exe exists in the client folder.
            ConfigButton.IsEnabled = File.Exists(Path.Combine(AppConfig.ClientDir, AppConfig.ConfigBinaryName));

            // The runtime prompt comes after ready is set, so declining it still leaves Play
            // usable.
            await PromptVcRedistIfNeededAsync();
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested)
        {
            // Cancellation from closing the window ends silently; a cancellation not caused by
            // _cts falls through to the general handler.
            return;
        }
        catch (Exception ex)
        {
            // Other failures show the error in both the status area and a dialog; Play stays
            // disabled until a retry succeeds.
            var msg = UserFacingError.Format(ex, _loc, _cts.Token);
            StatusText.Text = _loc.T("status_error");
            DetailText.Text = msg;
            System.Windows.MessageBox.Show(this, msg, "Ralnodor", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Always clears the sync flag and any pause, then restores the idle Retry label and
            // its enabled state.
            _syncing = false;
            _pause.Resume();
            UpdateSyncActionButton();
        }
    }

    /// <summary>
    /// Offers the runtime install at most once per window; the flag is set before the dialog so
    /// repeated calls return at once.
    /// </summary>
    private async Task PromptVcRedistIfNeededAsync()
    {
        if (_vcPromptShown || VcRedistHelper.IsX64Installed())
        {
            return;
        }

        _vcPromptShown = true;
        var res = System.Windows.MessageBox.Show(
            this,
            _loc.T("vc_missing_body"),
            _loc.T("vc_missing_title"),
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Warning);

        // Yes tries the download and install, No records that the user continues anyway, and
        // Cancel leaves the status unchanged.
        if (res == MessageBoxResult.Yes)
        {
            try
            {
                StatusText.Text = _loc.T("vc_downloading");
                await VcRedistHelper.OfferInstallAsync(_cts.Token);
                StatusText.Text = _loc.T("vc_installer_started");
            }
            catch (Exception ex)
            {
                try
                {
                    // If installing fails, opening the runtime page is attempted, and its own
                    // failure is ignored so the warning below is still shown.
                    VcRedistHelper.OpenOfficialPage();
                }
                catch
                {
                    // ignore
                }

                System.Windows.MessageBox.Show(this, UserFacingError.Format(ex, _loc, _cts.Token), "Ralnodor",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                StatusText.Text = _loc.T("status_ready");
            }
        }
        else if (res == MessageBoxResult.No)
        {
            StatusText.Text = _loc.T("vc_continue_anyway");
        }
    }

    /// <summary>
    /// Throws if the root pack, the locale pack or a non-blank locale.cfg is missing;
    /// RunStartupAsync and Play both call it before the game can start.
    /// </summary>
    private void ValidatePlayableLocalized()
    {
        var root = Path.Combine(AppConfig.ClientDir, "pack", "root.selrelia");
        if (!File.Exists(root))
        {
            throw new FileNotFoundException(_loc.T("err_missing_root"), root);
        }

        var locale = Path.Combine(AppConfig.ClientDir, "pack", "locale.selrelia");
        if (!File.Exists(locale))
        {
            throw new FileNotFoundException(_loc.T("err_missing_locale_pack"), locale);
        }

        var localeCfg = Path.Combine(AppConfig.ClientDir, "locale.cfg");
        if (!File.Exists(localeCfg) ||
            string.IsNullOrWhiteSpace(File.ReadAllText(localeCfg)))
        {
            throw new InvalidOperationException(_loc.T("err_missing_locale_cfg"));
        }
    }

    /// <summary>
    /// async void handler, so every exception is caught inside and Play is re-enabled on each
    /// outcome except shutdown.
    /// </summary>
    private async void PlayButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (!_ready)
        {
            return;
        }

        PlayButton.IsEnabled = false;
        try
        {
            // Once the prompt has been shown, PromptVcRedistIfNeededAsync returns at once, so a
            // declined install does not block later launches.
            if (!VcRedistHelper.IsX64Installed())
            {
                await PromptVcRedistIfNeededAsync();
            }

            StatusText.Text = _loc.T("status_launching");
            // Local files and packs are re-checked on every launch, since they may have changed
            // since the last sync.
            ClientBootstrap.EnsureLocalFiles(AppConfig.ClientDir);
            ValidatePlayableLocalized();

            // Bounded token handshake: a stuck handshake must never leave the
            // launcher hanging forever with Play disabled.
            using var playCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            // The limit is added on top of the window token: closing cancels both, and a stuck
            // handshake alone cancels only playCts.
            playCts.CancelAfter(TimeSpan.FromSeconds(45));
            await _token.WriteLaunchTokenAsync(AppConfig.ClientDir, playCts.Token);
            StatusText.Text = _loc.T("status_starting_game");

            GameProcessLauncher.StartGame(AppConfig.ClientDir, AppConfig.GameBinaryName);

            StatusText.Text = _loc.T("status_game_started");
            DetailText.Text = "";
            PlayButton.IsEnabled = true;
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested)
        {
            // Launcher is closing; nothing to report.
        }
        catch (OperationCanceledException)
        {
            // Reached only when the time limit, not window closing, cancelled the handshake.
            var msg = _loc.T("err_launch_timeout");
            StatusText.Text = msg;
            System.Windows.MessageBox.Show(this, msg, "Ralnodor", MessageBoxButton.OK, MessageBoxImage.Warning);
            PlayButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            var msg = UserFacingError.Format(ex, _loc, _cts.Token);
            StatusText.Text = _loc.T("status_ready");
            System.Windows.MessageBox.Show(this, msg, "Ralnodor", MessageBoxButton.OK, MessageBoxImage.Error);
            PlayButton.IsEnabled = true;
        }
    }

    private void ConfigButton_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // A FileNotFoundException gets a localized missing-config message; other errors show
            // their raw message.
            ClientBootstrap.LaunchConfig(AppConfig.ClientDir);
            StatusText.Text = _loc.T("status_config_opened");
        }
        catch (FileNotFoundException)
        {
            System.Windows.MessageBox.Show(this, _loc.T("err_missing_config"), "Ralnodor",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(this, ex.Message, "Ralnodor", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// async void handler; while a sync runs it toggles the pause gate, otherwise it starts a new
    /// cycle.
    /// </summary>
    private async void RetryButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (_syncing)
        {
            // Sync in progress: the button toggles Pause / Resume, never Retry.
            if (_pause.IsPaused)
            {
                // A client started while paused blocks resuming until it is closed, and the button
                // is re-checked.
                if (ClientWindowsOpen())
                {
                    // a game client was started mid-patch: changing files now could
                    // hit exe/dll locks, so resuming stays blocked until it closes.
                    StatusText.Text = _loc.T("status_update_client_open");
                    RefreshRetryEnabled();
                    return;
                }
                _pause.Resume();
                StatusText.Text = _loc.T("status_resumed");
            }
            else
            {
                _pause.Pause();
                StatusText.Text = _loc.T("status_paused");
            }
            // Relabelling also refreshes whether the button is enabled for the new pause state.
            UpdateSyncActionButton();
            return;
        }

        // never start a fresh update while game clients are open —
        // changing files under a live client causes exe/dll locks and broken runs.
        if (ClientWindowsOpen())
        {
            StatusText.Text = _loc.T("status_update_client_open");
            RefreshRetryEnabled();
            return;
        }

        // RunStartupAsync clears any leftover pause and handles its own errors.
        await RunStartupAsync();
    }

    private void WebsiteButton_OnClick(object sender, RoutedEventArgs e)
    {
        OpenUrl(_loc.HomeUrl());
    }

    private void ForumButton_OnClick(object sender, RoutedEventArgs e)
    {
        OpenUrl(_forumUrl);
    }

    private void ItemshopButton_OnClick(object sender, RoutedEventArgs e)
    {
        OpenUrl(AppConfig.ItemshopUrl);
    }

    /// <summary>
    /// Asks for confirmation only when client windows are actually open, then reports how many were
    /// closed.
    /// </summary>
    private void CloseGameButton_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!ClientWindowsOpen())
            {
                StatusText.Text = _loc.T("status_game_none");
                RefreshRetryEnabled();
                return;
            }

            if (System.Windows.MessageBox.Show(this, _loc.T("confirm_close_clients"),
                    "Ralnodor", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            StatusText.Text = _loc.T("status_closing_clients");
            // The returned count drives the message; zero reports that no game was running.
            var closed = GameProcessLauncher.CloseAllFromClientDir(AppConfig.ClientDir, 8000);
            StatusText.Text = closed > 0
                ? _loc.T("status_game_closed", closed)
                : _loc.T("status_game_none");
            // Closing clients can re-enable Retry right away.
            RefreshRetryEnabled();
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(this, UserFacingError.Format(ex, _loc), "Ralnodor",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    protected override void OnActivated(EventArgs e)
    {
        base.OnActivated(e);
        // Open clients can change while the window is in the background, so the Retry state is
        // checked again on focus.
        RefreshRetryEnabled();  // re-check when the window is focused again
    }

    private void MinimizeButton_OnClick(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void CloseCaptionButton_OnClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Selection changes count only while the list is visible, which ignores the clearing done in
    /// ShowNewsList.
    /// </summary>
    private void NewsList_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (NewsListView.Visibility != Visibility.Visible)
        {
            return;
        }
        if (NewsList.SelectedItem is NewsItem item)
        {
            ShowNewsDetail(item);
        }
    }

    /// <summary>
    /// Double-click opens the selected article even when the selection itself did not change.
    /// </summary>
    private void NewsList_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (NewsList.SelectedItem is NewsItem item)
        {
            ShowNewsDetail(item);
        }
    }

    private void NewsBackButton_OnClick(object sender, RoutedEventArgs e)
    {
        ShowNewsList();
    }

    private void NewsOpenSiteButton_OnClick(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrWhiteSpace(_openArticle?.Url))
        {
            OpenUrl(_openArticle!.Url);
        }
    }

    /// <summary>
    /// URLs rejected by the allowlist are silently ignored; accepted ones open through the shell in
    /// the default handler.
    /// </summary>
    private static void OpenUrl(string url)
    {
        if (!UrlAllowlist.IsAllowed(url, false))
        {
            return;
        }
        _ = Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
    }
}
