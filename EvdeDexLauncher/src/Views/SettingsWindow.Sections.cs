using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using EvdeDex.Launcher.Services;
using EvdeDex.Licensing;
using Microsoft.Win32;
using MsgBox = System.Windows.MessageBox;

namespace EvdeDex.Launcher.Views;

public partial class SettingsWindow
{
  // --- License tab ------------------------------------------------------

  /// <summary>
  /// Reloads the license tab. Public because activation and purchases that happen
  /// after the window opened (cart finished in a browser, app staying open for a while)
  /// must be reflected too.
  /// </summary>
  public void LoadLicense()
  {
    // Counts only formats that are fully licensed; trial or other states are left out of the
    // number.
    var formats = App.Entitlement.PerFormat();
    var state = App.Entitlement.Current;
    int licensed = formats.Count(p => p.State.Kind == EntitlementKind.Licensed);

    var status = StatusText.ForProduct(_profile, state, licensed);
    StatusTitle.Text = status.Title;
    StatusBody.Text = status.Body;
    BuyButton.Visibility = status.ShowBuy ? Visibility.Visible : Visibility.Collapsed;
    BuyButton.Content = status.BuyLabel;
    // Entering a key stays possible until the product as a whole is licensed, even if some types
    // already are.
    EnterKeyButton.Visibility = state.Kind == EntitlementKind.Licensed ? Visibility.Collapsed : Visibility.Visible;
    LicenseIntro.Text = _profile.IsBundle
        ? $"A bundle key ({_profile.BundlePrefix}) unlocks every file type. Keys for individual products unlock their own file type, and you can add several."
        : $"Enter the {_profile.LicensePrefix} key from your purchase email. A bundle key ({_profile.BundlePrefix}) works too.";

    // A single-format product has no per-type list to show.
    FormatStatusSection.Visibility = _profile.Formats.Length > 1 ? Visibility.Visible : Visibility.Collapsed;
    IEnumerable<FormatStatusRow> rows = formats
        .Select(p => new FormatStatusRow(p.Format.DisplayName, p.Format.ExtensionList,
            StatusText.ForFormat(p.State)));
    // Example: five licensed types make one row "5 file types" listing four names and "and more";
    // a group of three or fewer stays as separate rows.
    if (_profile.ManyFormats)
    {
      // More than three file types with the same status are grouped into one row.
      rows = rows.GroupBy(r => r.Status).SelectMany(g => g.Count() > 3
          ? new[] { new FormatStatusRow(
              $"{g.Count()} file types",
              string.Join(", ", g.Take(4).Select(r => r.Name)) + ", and more",
              g.Key) }
          : g.AsEnumerable());
    }
    FormatStatusList.ItemsSource = rows.ToList();

    KeysSection.Visibility = Visibility.Visible;
    // Keys that unlock nothing for this product are dropped, so stray keys for other products are
    // not listed.
    var keys = App.Entitlement.StoredKeys()
        .Select(k => new KeyRow(Mask(k), Unlocks(k)))
        .Where(r => r.Unlocks.Length > 0).ToList();
    KeysList.ItemsSource = keys;
    NoKeysText.Visibility = keys.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
  }

  /// <summary>Shows a 19-character key with only its first 9 characters; other keys as they are.</summary>
  private static string Mask(string key) =>
      key.Length == 19 ? key[..9] + "-****-****" : key;

  // Describe the file types a stored key opens, by the prefix it was bought under.
  private string Unlocks(string key)
  {
    var formats = KeyRing.FormatsUnlockedBy(_profile, key);
    // An empty result tells LoadLicense to hide this key.
    if (formats.Count == 0) return "";
    string prefix = KeyRing.AcceptedPrefixOf(_profile, key);
    // A bundle key is named as such instead of listing every file type it opens.
    return prefix == _profile.BundlePrefix
        ? "Bundle key: every file type"
        : "Unlocks " + string.Join(", ", formats.Select(f => f.DisplayName));
  }

  /// <summary>
  /// Starts the purchase for the current entitlement and reloads the license tab after a purchase.
  /// </summary>
  private void Buy_Click(object sender, RoutedEventArgs e)
  {
    // Buy returns true only when a purchase finished, so the tab reloads only then.
    if (LicenseKeyWindow.Buy(this, App.Entitlement.PurchaseUrl(App.Entitlement.Current)))
      LoadLicense();
  }

  private void EnterKey_Click(object sender, RoutedEventArgs e)
  {
    if (new LicenseKeyWindow { Owner = this }.ShowDialog() == true) LoadLicense();
  }

  // --- File Types tab (bundle only) -------------------------------------

  private void LoadFileTypes()
  {
    // Must stay true until the rows are bound, or binding IsOn fires Toggle_Changed and saves or
    // counts spurious changes.
    _loadingToggles = true;
    bool store = App.Entitlement.IsStoreBuild;
    // Store builds can always switch types.
    bool enabled = store || _features.IsAvailable;

    _toggles = _profile.Formats.Select(f =>
    {
      var conflicts = HandlerConflicts.Find(f);
      return new FormatToggleRow(f,
          store ? App.Entitlement.Switches.IsOn(f.Id) : _features.IsInstalled(f),
          string.Join(" ", HandlerConflicts.Describe(f, conflicts)),
          conflicts.Any(o => o.IsLeftover));
    }).ToList();
    FormatToggleList.ItemsSource = _toggles;
    FormatToggleList.IsEnabled = enabled;
    // Store builds switch types instantly on toggle; nothing to apply.
    ApplyFormatsButton.Visibility = store ? Visibility.Collapsed : Visibility.Visible;
    // Starts disabled; Toggle_Changed enables it once a row differs from its Original.
    ApplyFormatsButton.IsEnabled = false;
    FileTypesIntro.Text = store
        ? "Choose which file types this app previews. Turning one off lets Explorer use another app's previewer for it, or the plain icon."
        : "Choose which file types this app previews. Turning one off removes our handler for it, so another app's previewer (or the plain icon) is used. Applying asks for administrator permission once and restarts File Explorer.";
    FileTypesStatus.Text = enabled
        ? ""
        : "Switching file types is available after installing with the website installer.";
    // Not reset if anything above throws, which would leave every later toggle ignored.
    _loadingToggles = false;
  }

  private void Toggle_Changed(object sender, RoutedEventArgs e)
  {
    if (_loadingToggles) return;
    if (App.Entitlement.IsStoreBuild)
    {
      // Store builds save every switch right away.
      foreach (var t in _toggles) App.Entitlement.Switches.Set(t.Format.Id, t.IsOn);
      FileTypesStatus.Text = "Saved. Use Maintenance > Refresh thumbnails if old thumbnails still show.";
      return;
    }
    // Example: turning two types off and one back on to its starting state counts as two changes.
    int changes = _toggles.Count(t => t.IsOn != t.Original);
    ApplyFormatsButton.IsEnabled = changes > 0;
    FileTypesStatus.Text = changes > 0 ? $"{changes} change{(changes == 1 ? "" : "s")} to apply." : "";
  }

  private void ApplyFormats_Click(object sender, RoutedEventArgs e) =>
      ApplyFormats(_toggles.Where(t => t.IsOn != t.Original).ToList());

  /// <summary>
  /// Applies handler on/off changes for the bundle's file types in one elevated pass and
  /// restarts File Explorer.
  /// </summary>
  private void ApplyFormats(IReadOnlyList<FormatToggleRow> changes)
  {
    // An empty change list returns before any prompt or Explorer restart.
    if (changes.Count == 0) return;
    FileTypesStatus.Text = "Applying… approve the Windows prompt to continue.";
    ApplyFormatsButton.IsEnabled = false;
    // Both sets go in one call so there is a single elevation prompt.
    var result = _features.Apply(changes.Where(t => t.IsOn).Select(t => t.Format),
        changes.Where(t => !t.IsOn).Select(t => t.Format));
    // Reloading resets each Original to what is now installed, so a cancelled or failed run shows
    // the real state.
    LoadFileTypes();
    FileTypesStatus.Text = result switch
    {
      FeatureChangeResult.Applied => "Done. File Explorer restarted with the new settings.",
      FeatureChangeResult.Cancelled => "Nothing changed: the Windows prompt was cancelled.",
      FeatureChangeResult.Failed => "Windows Installer could not apply the change. Try again, or repair the app from Installed apps.",
      _ => throw new ArgumentOutOfRangeException(nameof(result), result, null)
    };
  }

  // --- Troubleshoot tab --------------------------------------------------

  /// <summary>Runs the checks and shows them with a short result line.</summary>
  private void RunChecks()
  {
    var good = (Brush)FindResource("SuccessBrush");
    var attention = (Brush)FindResource("AccentBorderBrush");
    var problem = (Brush)FindResource("ErrorBrush");
    var note = (Brush)FindResource("SecondaryForegroundBrush");

    var results = _troubleshooter.Run();
    // An unknown status throws rather than drawing a row with no color.
    ChecksList.ItemsSource = results.Select(r => new TroubleshootRow(r, r.Status switch
    {
      CheckStatus.Ok => good,
      CheckStatus.Info => note,
      CheckStatus.Warning => attention,
      CheckStatus.Problem => problem,
      _ => throw new ArgumentOutOfRangeException(nameof(r), r.Status, null)
    })).ToList();

    int problems = results.Count(r => r.Status == CheckStatus.Problem);
    int warnings = results.Count(r => r.Status == CheckStatus.Warning);
    // Example: one problem and two warnings read "1 problem and 2 items to look at found."
    ChecksSummary.Text = problems + warnings == 0
        ? "No problems found."
        : Plural(problems, "problem") + (problems > 0 && warnings > 0 ? " and " : "")
          + (warnings > 0 ? Plural(warnings, "item") + " to look at" : "") + " found.";
  }

  /// <summary>
  /// Zero yields an empty string so the summary can leave that part out.
  /// </summary>
  private static string Plural(int n, string word) =>
      n == 0 ? "" : $"{n} {word}{(n == 1 ? "" : "s")}";

  private void RunChecks_Click(object sender, RoutedEventArgs e)
  {
    TroubleshootStatus.Text = "";
    RunChecks();
  }

  /// <summary>
  /// Applies one check's fix. Fixes that restart File Explorer ask first.
  /// </summary>
  private void Fix_Click(object sender, RoutedEventArgs e)
  {
    if (sender is not Button { Tag: TroubleshootRow row }) return;
    var check = row.Check;

    // Buying needs no Explorer restart, so it skips the confirmation; checks rerun whether or not
    // a purchase finished.
    if (check.Fix == FixAction.Buy)
    {
      if (LicenseKeyWindow.Buy(this, App.Entitlement.PurchaseUrl(App.Entitlement.Current))) LoadLicense();
      RunChecks();
      return;
    }

    // Only repairs and cache clears restart File Explorer, so only these ask first.
    bool touchesShell = check.Fix is FixAction.Repair or FixAction.ClearCache;
    if (touchesShell)
    {
      var ok = MsgBox.Show(this, "File Explorer will restart and open Explorer windows will close. Continue?",
          _profile.DisplayName, MessageBoxButton.OKCancel, MessageBoxImage.Information);
      if (ok != MessageBoxResult.OK) return;
    }

    TroubleshootStatus.Text = _troubleshooter.Apply(check);
    RunChecks();
    // Re-read the file types table too: a fix may have changed it.
    if (_profile.IsBundle) LoadFileTypes();
  }

  /// <summary>Preview test: choose a file, run it through the registered handler, show pass or fail with reasons.</summary>
  private async void TestFile_Click(object sender, RoutedEventArgs e)
  {
    // Example: extensions ".a" and ".b" give the filter "*.a;*.b".
    string filter = string.Join(";", _profile.Formats.SelectMany(f => f.Extensions).Select(x => "*" + x));

    var dialog = new OpenFileDialog
    {
      Title = "Choose a file to test",
      Filter = "Supported files|" + filter + "|All files|*.*",
      InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures)
    };
    if (dialog.ShowDialog(this) != true) return;

    // Disabled during the test so a second click cannot start another dialog and test at once.
    TestFileButton.IsEnabled = false;
    TestResultPanel.Visibility = Visibility.Visible;
    TestFileName.Text = Path.GetFileName(dialog.FileName);
    // Findings from an earlier test are replaced at once so they are not mistaken for this file's
    // results.
    TestFindingsList.ItemsSource = new[] { "Testing…" };
    TestImageFrame.Visibility = Visibility.Collapsed;
    try
    {
      var result = await _troubleshooter.TestFileAsync(dialog.FileName);
      TestFindingsList.ItemsSource = result.Findings;
      if (result.Image != null)
      {
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the image does not depend on the stream
        // afterwards.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(result.Image);
        image.EndInit();
        TestImage.Source = image;
        TestImageFrame.Visibility = Visibility.Visible;
      }
    }
    finally
    {
      // Re-enabled even when the test throws; the exception itself still escapes this async void
      // handler.
      TestFileButton.IsEnabled = true;
    }
  }

  // --- About tab --------------------------------------------------------

  private void LoadAbout()
  {
    AboutName.Text = _profile.DisplayName;
    // An empty version string shows as "dev".
    AboutVersion.Text = "Version " + (_profile.Version.Length > 0 ? _profile.Version : "dev") +
        "  •  " + (App.Entitlement.IsStoreBuild ? "Microsoft Store edition" : "Website edition");
    // Written out, not a two-digit year: "© 26" looked like a typo and read like an abbreviation.
    AboutCopyright.Text = $"© {System.DateTime.Now.Year} Contoso Software Inc.";
    AboutSite.Content = _profile.Domain;
    CreditsList.ItemsSource = _profile.Credits.Select(c => new CreditRow(c)).ToList();
  }

  private void Site_Click(object sender, RoutedEventArgs e) =>
      ShellMaintenance.OpenUrl(_profile.SiteUrl);

  private void CreditUrl_Click(object sender, RoutedEventArgs e)
  {
    if (sender is Button { Tag: string url }) ShellMaintenance.OpenUrl(url);
  }

  /// <summary>Opens a credit's own license files shipped beside the app.</summary>
  private void ViewLicense_Click(object sender, RoutedEventArgs e)
  {
    if (sender is not Button { Tag: CreditRow row }) return;
    // License files are looked up in a licenses folder beside the executable.
    string folder = Path.Combine(AppContext.BaseDirectory, "licenses");
    // Empty names are skipped, a file listed as both license and notice opens once, and files not
    // on disk are dropped, so the list may be empty.
    List<string> files = new[] { row.Credit.File, row.Credit.Notice }
        .Where(f => f.Length > 0).Distinct()
        .Select(f => Path.Combine(folder, f))
        .Where(File.Exists).ToList();
    // Each dialog owns its window; the settings window keeps running.
    new LicenseTextWindow(row.Credit.Name, files) { Owner = this }.Show();
  }

}
