/*
 * Shows a preview of one file in a WPF window, but only when the current entitlement allows it;
 * otherwise it shows a locked panel with purchase and key-entry actions. LoadAsync renders the
 * first page and asks for the total page count. A single page goes into one image. Several pages
 * become a scrolling list of placeholders, which the scroll handler fills on demand through
 * RenderRangeAsync and empties again through Release once they are far off screen. All render
 * calls share the pending set, a one-slot gate and the closing token. License changes from the
 * watcher or the key dialogs re-run LoadAsync, and Cleanup deletes this window's render directory
 * when it closes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using EvdeDex.Launcher.Services;
using EvdeDex.Licensing;
using Microsoft.Win32;

namespace EvdeDex.Launcher.Views;

/// <summary>Preview window: a single image, or every page as a vertical scroll of pages.</summary>
public partial class PreviewWindow : Window
{
    // Edge length, in pixels, requested for each rendered page.
    private const int PageEdge = 1800;

    // Missing pages are requested a few at a time in one render call.
    private const int PagesPerBatch = 4;

    // Rendered pages are released once they are this many pages away from the visible ones,
    // which keeps memory bounded on long documents.
    private const int KeepAround = 12;

    // HKCU\Software\<StorageName>\PreviewDetailsCollapsed (REG_DWORD).
    private const string DetailsCollapsedValue = "PreviewDetailsCollapsed";

    private readonly string _filePath;
    private readonly FormatInfo _format;
    /// <summary>
    /// Process id plus a fresh GUID gives each window its own folder, so two open previews never
    /// overwrite each other's page files; Cleanup deletes the whole folder.
    /// </summary>
    private readonly string _renderDir = Path.Combine(
        RendererService.TempDirectory(), $"pages_{Environment.ProcessId}_{Guid.NewGuid():N}");
    private readonly ObservableCollection<PageItem> _pages = new();
    /// <summary>
    /// Zero-based page indexes already requested; they are added before a render is awaited and
    /// removed in its finally, so overlapping scroll events do not request the same page twice.
    /// </summary>
    private readonly HashSet<int> _pending = new();
    /// <summary>
    /// One slot, so render calls from overlapping RenderRangeAsync runs go to the renderer one
    /// after another.
    /// </summary>
    private readonly SemaphoreSlim _renderGate = new(1, 1);
    /// <summary>
    /// Cancelled in Cleanup so that render requests still waiting on the gate give up instead of
    /// running after close.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();

    /// <summary>
    /// Sizes the placeholders; ShowPages replaces it with the first rendered page's own ratio.
    /// </summary>
    private double _pageAspect = 11.0 / 8.5; // height/width; US Letter portrait until the first page arrives
    /// <summary>
    /// Zero-based index of the top visible page, set while scrolling and read by the copy command.
    /// </summary>
    private int _firstVisible;
    /// <summary>
    /// Set only for single-page files; their image file stays on disk until Cleanup, while
    /// multi-page files are deleted as soon as they are loaded.
    /// </summary>
    private string? _renderedPath;

    // Details pane width, taken when the user collapses it so re-opening restores their drag.
    private GridLength _detailsWidth = new(1, GridUnitType.Star);

    // Access state, refreshed on open and by LicenseWatcher while the window is open.
    private EntitlementState _state;

    public PreviewWindow(string filePath, FormatInfo format)
    {
        InitializeComponent();
        _filePath = filePath;
        _format = format;
        _state = App.Entitlement.For(format);
        // Only a change of Kind triggers a reload, so a trial whose day count drops keeps its old
        // strip text until the window reloads for another reason.
        LicenseWatcher.Attach(this, () =>
        {
            if (App.Entitlement.For(_format).Kind != _state.Kind)
                _ = ReloadLicenseAsync();
        });
        Title = Path.GetFileName(filePath) + " — " + App.Profile.DisplayName;
        HeadingText.Text = Path.GetFileName(filePath);
        FootnoteText.Text = format.PreviewNote;
        // Loading starts once the window is loaded, and closing always runs Cleanup.
        Loaded += async (_, _) => await LoadAsync();
        Closed += (_, _) => Cleanup();
    }

    private async Task LoadAsync()
    {
        // Runs before the access check so the trial or expiry strip also shows on the locked
        // panel; an unknown Kind throws here.
        ApplyEntitlementUi();
        if (!_state.AllowsPreview)
        {
            ShowLocked();
            return;
        }

        LoadingPanel.Visibility = Visibility.Visible;
        ContentPanel.Visibility = Visibility.Collapsed;
        DetailsToggle.Visibility = Visibility.Collapsed;
        ErrorPanel.Visibility = Visibility.Collapsed;
        LockedPanel.Visibility = Visibility.Collapsed;

        // Asks for page index 0 only, with countAll set so that the result also carries the total
        // page count; later batch calls pass false.
        var result = await RendererService.RenderPagesAsync(
            _filePath, _format, 0, 1, PageEdge, _renderDir, countAll: true);

        // No files means the render failed, and the renderer's error text goes under the generic
        // message.
        if (result.Files.Count == 0)
        {
            ShowError("This file could not be previewed.\n" + result.Error);
            return;
        }

        var firstPage = LoadBitmap(result.Files[0]);
        // A page count above 1 picks the scrolling list; otherwise the single image view is kept.
        if (result.PageCount > 1)
        {
            ShowPages(result.PageCount, firstPage);
        }
        else
        {
            _renderedPath = result.Files[0];
            PreviewImage.Source = firstPage;
        }

        var file = new FileInfo(_filePath);
        // Four rows built from the file system come first, then any rows the renderer added; the
        // renderer's Kind wins over the format's name when it is non-empty.
        var rows = new List<DetailRow>
        {
            new("File", file.Name),
            new("Type", result.Kind.Length > 0 ? result.Kind : _format.FriendlyName),
            new("Size", FormatFileSize(file.Length)),
            new("Modified", file.LastWriteTime.ToString("g")),
        };
        rows.AddRange(result.Details);
        DetailsList.ItemsSource = rows;

        LoadingPanel.Visibility = Visibility.Collapsed;
        ContentPanel.Visibility = Visibility.Visible;
        DetailsToggle.Visibility = Visibility.Visible;
        // Applied on every load, including reloads after a license change, so the stored
        // preference decides the pane's state.
        ApplyDetailsCollapsed(ReadDetailsCollapsed());
    }

    private void ShowPages(int pageCount, BitmapSource first)
    {
        // A zero-width bitmap keeps the previous ratio rather than dividing by zero.
        _pageAspect = first.PixelWidth > 0
            ? (double)first.PixelHeight / first.PixelWidth
            : _pageAspect;

        _pages.Clear();
        // PageItem numbers are 1-based, so page n sits at index n - 1; only the first gets an
        // image now.
        for (var i = 1; i <= pageCount; i++)
            _pages.Add(new PageItem(i));
        _pages[0].Image = first;

        SingleView.Visibility = Visibility.Collapsed;
        PagesList.Visibility = Visibility.Visible;
        PagesList.ItemsSource = _pages;
        PageIndicator.Visibility = Visibility.Visible;
        PageIndicator.Text = $"Page 1 of {pageCount}";
        SizePages();
    }

    private void SizePages()
    {
        if (_pages.Count == 0)
            return;
        // Width is the list width minus 36, clamped to 200–1100; a list 836 wide gives 800, and a
        // Letter ratio then gives a height of about 1035.
        var width = Math.Max(200, Math.Min(1100, PagesList.ActualWidth - 36));
        var height = width * _pageAspect;
        foreach (var page in _pages)
        {
            page.Width = width;
            page.Height = height;
        }
    }

    private void PagesList_SizeChanged(object sender, SizeChangedEventArgs e) => SizePages();

    private void PagesList_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (_pages.Count == 0)
            return;

        // Assumes every page has the same height, which SizePages ensures by sizing all items
        // alike.
        var slot = _pages[0].Height + 10; // item height plus the vertical Margin
        if (slot <= 10)
            return; // not laid out yet

        // With slot 1010, offset 2525 and viewport 800: first = 2, last = 3325/1010 = 3, so the
        // indicator reads "Pages 3–4".
        var first = Math.Clamp((int)(e.VerticalOffset / slot), 0, _pages.Count - 1);
        var last = Math.Clamp((int)((e.VerticalOffset + e.ViewportHeight) / slot), 0, _pages.Count - 1);
        _firstVisible = first;

        PageIndicator.Text = first == last
            ? $"Page {first + 1} of {_pages.Count}"
            : $"Pages {first + 1}–{last + 1} of {_pages.Count}";

        Release(first, last);
        // Renders one page above and two below the visible range; in the example above that is
        // indexes 1 to 5.
        _ = RenderRangeAsync(Math.Max(0, first - 1), Math.Min(_pages.Count - 1, last + 2));
    }

    /// <summary>Renders every missing page of the range in multi-page runs, one at a time.</summary>
    private async Task RenderRangeAsync(int from, int to)
    {
        for (var i = from; i <= to; i++)
        {
            if (_pages[i].Image != null || _pending.Contains(i))
                continue;

            var count = 1;
            // Groups up to four consecutive missing pages; with indexes 3–9 all missing this
            // yields batches 3–6 and 7–9.
            while (count < PagesPerBatch
                   && i + count <= to
                   && _pages[i + count].Image == null
                   && !_pending.Contains(i + count))
                count++;

            for (var p = i; p < i + count; p++)
                _pending.Add(p);
            try
            {
                // Only the wait for the gate can be cancelled; a render call that has already
                // started runs to completion.
                await _renderGate.WaitAsync(_closing.Token);
                try
                {
                    var batch = await RendererService.RenderPagesAsync(
                        _filePath, _format, i, count, PageEdge, _renderDir, countAll: false);
                    foreach (var file in batch.Files)
                    {
                        var stem = Path.GetFileNameWithoutExtension(file);
                        // The file name carries the 1-based page number after its first four
                        // characters, so a stem ending in 7 fills index 6.
                        var page = int.Parse(stem[4..]);
                        _pages[page - 1].Image = LoadBitmap(file);
                        // The bitmap is fully cached on load, so the page file can be deleted at
                        // once.
                        RendererService.TryDelete(file);
                    }
                }
                finally
                {
                    _renderGate.Release();
                }
            }
            catch (OperationCanceledException)
            {
                // The window closed while the request was waiting.
                return;
            }
            finally
            {
                for (var p = i; p < i + count; p++)
                    _pending.Remove(p);
            }
            // Skips past the batch; the loop's own increment then moves to the first page after
            // it.
            i += count - 1;
        }
    }

    private void Release(int firstVisible, int lastVisible)
    {
        for (var i = 0; i < _pages.Count; i++)
        {
            // KeepAround of 12 around visible pages 2–3 keeps indexes up to 15 and clears
            // everything beyond.
            if (i < firstVisible - KeepAround || i > lastVisible + KeepAround)
                _pages[i].Image = null;
        }
    }

    private void ApplyEntitlementUi()
    {
        switch (_state.Kind)
        {
            case EntitlementKind.Licensed:
                EntitlementStrip.Visibility = Visibility.Collapsed;
                break;
            case EntitlementKind.Trial:
                EntitlementStrip.Visibility = Visibility.Visible;
                // Singular wording for exactly one day.
                EntitlementText.Text = _state.DaysLeft == 1
                    ? "Trial: 1 day left"
                    : $"Trial: {_state.DaysLeft} days left";
                EntitlementAction.Text = "Buy a license";
                break;
            case EntitlementKind.Expired:
                EntitlementStrip.Visibility = Visibility.Visible;
                EntitlementText.Text = "Trial ended";
                EntitlementAction.Text = "Buy a license";
                break;
            default:
                // Any other kind is not handled and fails loudly.
                throw new ArgumentOutOfRangeException(nameof(_state.Kind), _state.Kind, null);
        }
    }

    private void ShowLocked()
    {
        LoadingPanel.Visibility = Visibility.Collapsed;
        ContentPanel.Visibility = Visibility.Collapsed;
        DetailsToggle.Visibility = Visibility.Collapsed;
        ErrorPanel.Visibility = Visibility.Collapsed;
        LockedPanel.Visibility = Visibility.Visible;
        LockedTitle.Text = "Your trial has ended";
        LockedBody.Text = "Buy a license to keep " + _format.DisplayName +
                          " thumbnails and previews working in Windows Explorer, then enter the key here.";
    }

    private void ShowError(string message)
    {
        LoadingPanel.Visibility = Visibility.Collapsed;
        ContentPanel.Visibility = Visibility.Collapsed;
        DetailsToggle.Visibility = Visibility.Collapsed;
        LockedPanel.Visibility = Visibility.Collapsed;
        ErrorPanel.Visibility = Visibility.Visible;
        ErrorMessageText.Text = message;
    }

    private static BitmapImage LoadBitmap(string path)
    {
        var image = new BitmapImage();
        using var stream = File.OpenRead(path);
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, which lets the stream be disposed and the
        // file deleted; Freeze makes the image usable from other threads.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    private static string FormatFileSize(long bytes)
    {
        const double KiB = 1024;
        const double MiB = 1024 * 1024;
        const double GiB = 1024 * 1024 * 1024;
        // Below 1 MiB it is shown in KB, so 1536 bytes reads "1.5 KB" and 500 bytes "0.5 KB";
        // 5,242,880 bytes reads "5 MB".
        return bytes < MiB
            ? $"{bytes / KiB:0.#} KB"
            : bytes < GiB
                ? $"{bytes / MiB:0.##} MB"
                : $"{bytes / GiB:0.##} GB";
    }

    // ----- Purchase and key entry ------------------------------------------------------------

    private async void OpenPurchase()
    {
        // A license entered in the purchase flow updates this window right away.
        if (LicenseKeyWindow.Buy(this, App.Entitlement.PurchaseUrl(_state)))
            await ReloadLicenseAsync();
    }

    /// <summary>Re-reads access from the service and updates the whole window.</summary>
    public async Task ReloadLicenseAsync()
    {
        // Reloading re-runs the whole load, including a fresh render of the first page.
        _state = App.Entitlement.For(_format);
        await LoadAsync();
    }

    private void EntitlementStrip_Click(object sender, MouseButtonEventArgs e) => OpenPurchase();

    private void Buy_Click(object sender, RoutedEventArgs e) => OpenPurchase();

    private async void EnterKey_Click(object sender, RoutedEventArgs e)
    {
        var window = new LicenseKeyWindow { Owner = this };
        if (window.ShowDialog() == true)
            await ReloadLicenseAsync();
    }

    // ----- Commands --------------------------------------------------------------------------

    private void CopyImage_Click(object sender, RoutedEventArgs e)
    {
        // In page mode the top visible page is copied; it is null if not yet rendered or already
        // released, and then nothing happens.
        BitmapSource? source = _pages.Count > 0
            ? _pages[Math.Min(_firstVisible, _pages.Count - 1)].Image as BitmapSource
            : PreviewImage.Source as BitmapSource;
        if (source == null)
            return;
        try
        {
            // Clipboard access can fail with a COMException, which is reported rather than thrown.
            Clipboard.SetImage(source);
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
            MessageBox.Show(this, "Could not copy the image.\n" + ex.Message, App.Profile.DisplayName,
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The /select switch opens Explorer with the file highlighted in its folder.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + _filePath + "\"")
            {
                UseShellExecute = true,
            })?.Dispose();
        }
        catch (Win32Exception)
        {
            // File Explorer is unavailable; nothing useful to do here.
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    // ----- Details pane (persisted across windows) -----

    private void DetailsToggle_Click(object sender, RoutedEventArgs e)
    {
        // A visible pane means this click collapses it.
        var collapsed = DetailsPanel.Visibility == Visibility.Visible;
        ApplyDetailsCollapsed(collapsed);
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\" + App.Profile.StorageName);
            // Stored as 1 for collapsed and 0 for shown.
            key.SetValue(DetailsCollapsedValue, collapsed ? 1 : 0, RegistryValueKind.DWord);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException
                                       or IOException)
        {
            // The preference is cosmetic; losing it only changes which state the next window opens in.
        }
    }

    private static bool ReadDetailsCollapsed()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\" + App.Profile.StorageName);
            // A missing key, a missing value or a non-integer value all count as collapsed; only a
            // stored 0 opens the pane.
            return key?.GetValue(DetailsCollapsedValue) is not int value || value != 0;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException
                                       or IOException)
        {
            return true; // unreadable preference -> keep the uncluttered default
        }
    }

    private void ApplyDetailsCollapsed(bool collapsed)
    {
        // The width is saved only when a visible pane collapses, so a repeated collapse cannot
        // overwrite it with the 0 set below.
        if (collapsed && DetailsPanel.Visibility == Visibility.Visible)
            _detailsWidth = DetailsColumn.Width;

        DetailsPanel.Visibility = collapsed ? Visibility.Collapsed : Visibility.Visible;
        DetailsSplitter.Visibility = DetailsPanel.Visibility;
        // The 220 minimum applies only while the pane is shown; collapsed, the column must shrink
        // to 0.
        DetailsColumn.MinWidth = collapsed ? 0 : 220;
        DetailsColumn.Width = collapsed ? new GridLength(0) : _detailsWidth;
        DetailsToggle.Content = collapsed ? "Show details" : "Hide details";
        DetailsToggle.ToolTip = collapsed
            ? "Show the file details beside the preview"
            : "Hide the file details and use the full width";
    }

    private void Cleanup()
    {
        // Cancelled first so render requests waiting on the gate stop before the images are
        // dropped.
        _closing.Cancel();
        PreviewImage.Source = null;
        foreach (var page in _pages)
            page.Image = null;
        RendererService.TryDelete(_renderedPath);
        try
        {
            // Deletes the folder and any page files left in it; failures are ignored, since the
            // window is already closed.
            if (Directory.Exists(_renderDir))
                Directory.Delete(_renderDir, true);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

/// <summary>One row of the format sheet dialog.</summary>
public sealed record FormatStatusRow(string Name, string Extensions, string Status);

/// <summary>One row of the key page's lock list.</summary>
public sealed record KeyRow(string Masked, string Unlocks);
