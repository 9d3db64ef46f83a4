using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvdeDex.Launcher.Services;
using EvdeDex.Licensing;
using Microsoft.Win32;
using MsgBox = System.Windows.MessageBox;

namespace EvdeDex.Launcher.Views;

/// <summary>
/// The settings window. This one window serves every product, including the bundle.
/// Sections: License, File Types (bundle only), Maintenance, Troubleshoot, About. Maintenance shows
/// Explorer's preview-pane state and folder views. Troubleshoot runs checks and tests a real file
/// through the registered handler.
/// </summary>
public partial class SettingsWindow : Window
{
  /// <summary>
  /// The profile is read once when the window is built; every section below describes this one
  /// product.
  /// </summary>
  private readonly ProductProfile _profile = App.Profile;
  private readonly MsiFeatures _features = new(App.Profile);
  private readonly Troubleshooter _troubleshooter = new(App.Profile, App.Entitlement);
  /// <summary>
  /// Rebuilt by LoadFileTypes on every reload, so rows from an earlier load must not be kept and
  /// reused.
  /// </summary>
  private List<FormatToggleRow> _toggles = new();
  /// <summary>
  /// True while toggle rows are being bound, so the CheckBox Checked and Unchecked events raised by
  /// that binding are ignored.
  /// </summary>
  private bool _loadingToggles;
  private readonly System.Windows.Threading.DispatcherTimer _explorerTimer =
      new System.Windows.Threading.DispatcherTimer { Interval = System.TimeSpan.FromSeconds(2) };

  public SettingsWindow()
  {
    // Must run first: every named control used below is null until the XAML is loaded.
    InitializeComponent();
    // Reflect purchases and key activation that happen elsewhere, including ones made after this window opened.
    LicenseWatcher.Attach(this, LoadLicense);
    // Keep the Maintenance tab current while it is open: watch the folder views change.
    _explorerTimer.Tick += (_, _) => LoadExplorerState();
    // Switching themes recolors this window's explorer chips.
    void recolor() { if (_explorerTimer.IsEnabled) LoadExplorerState(); }
    // The handler is a local function so the same delegate can be unsubscribed on close; a static
    // event would otherwise keep this window alive.
    ThemeService.Changed += recolor;
    Closed += (_, _) => { _explorerTimer.Stop(); ThemeService.Changed -= recolor; };

    ProductNameText.Text = _profile.DisplayName;
    // The File Types section and the Restore defaults card exist only for the bundle; single
    // products hide them.
    NavFileTypes.Visibility = _profile.IsBundle ? Visibility.Visible : Visibility.Collapsed;
    RestoreDefaultsCard.Visibility = _profile.IsBundle ? Visibility.Visible : Visibility.Collapsed;
    LoadLicense();
    LoadAbout();
    // Only the bundle fills the toggle list; for other products _toggles stays empty.
    if (_profile.IsBundle) LoadFileTypes();
  }

  /// <summary>Shows one settings section: license, filetypes, maintenance, troubleshoot, or about.</summary>
  public void ShowSection(string section)
  {
    // An unknown section name throws rather than leaving the current section shown.
    RadioButton target = section switch
    {
      "license" => NavLicense,
      "filetypes" => NavFileTypes,
      "maintenance" => NavMaintenance,
      "troubleshoot" => NavTroubleshoot,
      "about" => NavAbout,
      _ => throw new System.ArgumentOutOfRangeException(nameof(section), section, null)
    };
    // Checking the radio button raises Nav_Checked, which switches the panels; no panel is shown
    // directly here.
    target.IsChecked = true;
  }

  private void Nav_Checked(object sender, RoutedEventArgs e)
  {
    // NavLicense is checked in XAML, so Checked fires during InitializeComponent before
    // LicensePanel is assigned.
    if (LicensePanel == null) return;   // wired before the panels are built
    LicensePanel.Visibility = NavLicense.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    FileTypesPanel.Visibility = NavFileTypes.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    MaintenancePanel.Visibility = NavMaintenance.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    TroubleshootPanel.Visibility = NavTroubleshoot.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    AboutPanel.Visibility = NavAbout.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    // The checks rerun each time the Troubleshoot section is opened, so results never come from an
    // earlier visit.
    if (NavTroubleshoot.IsChecked == true) RunChecks();
    if (NavMaintenance.IsChecked == true)
    {
      LoadExplorerState();
      // The two-second poll runs only while Maintenance is shown; every other section stops it.
      _explorerTimer.Start();
    }
    else
      _explorerTimer.Stop();
  }

  // --- Maintenance tab --------------------------------------------------

  /// <summary>Refreshes the Maintenance tab: the preview-pane state and the folder views.</summary>
  private void LoadExplorerState()
  {
    // Brushes are looked up on every refresh so a theme change shows on the next tick or recolor
    // call.
    var good = (Brush)FindResource("SuccessBrush");
    var attention = (Brush)FindResource("AccentBorderBrush");

    var pane = ExplorerState.PreviewPaneOn();
    // A null result means Windows has no recorded pane state yet, which is different from the pane
    // being off.
    if (pane == null)
    {
      PreviewPaneDot.Fill = (Brush)FindResource("SecondaryForegroundBrush");
      PreviewPaneText.Text = "Not set yet";
      PreviewPaneHint.Text = "Windows records this the first time the Preview pane is turned on or off. Press Alt+P in File Explorer.";
    }
    else if (pane.Value)
    {
      PreviewPaneDot.Fill = good;
      PreviewPaneText.Text = "On";
      PreviewPaneHint.Text = "Select a file in File Explorer to see it in the pane on the right.";
    }
    else
    {
      PreviewPaneDot.Fill = attention;
      PreviewPaneText.Text = "Off";
      PreviewPaneHint.Text = "Press Alt+P in a File Explorer window, or choose View, then Preview pane.";
    }

    // Each row carries the window's location so the Large icons button can target that exact
    // window.
    var watched = ExplorerState.OpenWindows().Select(w =>
    {
      bool thumbnails = ExplorerState.ShowsThumbnails(w.Mode, w.IconSize);
      return new ExplorerViewRow(
          w.Folder, ExplorerState.Describe(w.Mode, w.IconSize),
          thumbnails ? "Thumbnails show in this view." : "This view shows names and icons only, no thumbnails.",
          thumbnails ? good : attention,
          thumbnails ? Visibility.Collapsed : Visibility.Visible,
          w.LocationUrl);
    }).ToList();
    ExplorerViewList.ItemsSource = watched;
    NoExplorerPanel.Visibility = watched.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

    // Leftover entries from earlier, other apps that also handle these file types (only ours
    // should, and those can be taken over), and file types already taken over from another app.
    var notes = new List<HandlerNoteRow>();
    bool leftovers = false;
    foreach (var format in _profile.Formats)
    {
      var conflicts = HandlerConflicts.Find(format);
      var active = conflicts.Where(o => !o.IsLeftover).ToList();
      var leftoverOnes = conflicts.Where(o => o.IsLeftover).ToList();
      // One format with leftovers is enough to show the Remove leftover entries button.
      leftovers |= leftoverOnes.Count > 0;

      // Leftover notes carry no format, so the template hides their takeover switch.
      notes.AddRange(HandlerConflicts.Describe(format, leftoverOnes)
          .Select(text => new HandlerNoteRow(text, attention, null, false)));
      bool takenOver = HandlerTakeover.IsOn(format);
      // A live clash wins over a takeover note: the row keeps the switch, checked when already
      // taken over.
      if (active.Count > 0)
        notes.Add(new HandlerNoteRow(
            string.Join(" ", HandlerConflicts.Describe(format, active)), attention,
            format, takenOver));
      else if (takenOver)
      {
        var taken = HandlerTakeover.TakenFrom(format);
        // If the previous owner's name is not known, the note falls back to wording without a
        // name.
        string why = taken.Count > 0
            ? $"This app handles {format.ExtensionList} instead of {string.Join(", ", taken)}. Switch off to give it back."
            : $"This app handles {format.ExtensionList}. Switch off to give it back to the app that had it.";
        notes.Add(new HandlerNoteRow(why, good, format, true));
      }
    }

    // With no clash, leftover or takeover on any format, one green line says this app handles them
    // all.
    if (notes.Count == 0)
    {
      string types = string.Join(", ", _profile.Formats.SelectMany(f => f.Extensions));
      notes.Add(new HandlerNoteRow($"No other app takes over {types}. This app handles them.", good, null, false));
    }
    HandlerNotesList.ItemsSource = notes;
    RemoveLeftoversButton.Visibility = leftovers ? Visibility.Visible : Visibility.Collapsed;
  }

  /// <summary>
  /// Removes leftover registrations for file types this app no longer handles (after a rename or
  /// retirement). Runs elevated.
  /// </summary>
  private void RemoveLeftovers_Click(object sender, RoutedEventArgs e)
  {
    // The elevated work is done by a second copy of this executable; without a known path there is
    // nothing to start.
    var self = Environment.ProcessPath;
    if (self == null) return;
    try
    {
      var info = new ProcessStartInfo(self, "--remove-leftovers")
      { UseShellExecute = true, Verb = "runas" };
      // Starting with the runas verb throws Win32Exception when the elevation prompt is declined.
      using var p = Process.Start(info);
      // Waits at most one minute; a child still running then counts as not removed.
      MaintenanceStatus.Text = p?.WaitForExit(60000) == true && p.ExitCode == 0
          ? "Leftover entries removed. Refresh open folders (F5) to see thumbnails."
          : "The leftover entries could not be removed.";
    }
    catch (System.ComponentModel.Win32Exception)
    {
      MaintenanceStatus.Text = "Nothing changed: the Windows prompt was cancelled.";
    }
    // Both views are reloaded because removing leftovers changes the notes and the per-type
    // leftover buttons.
    LoadExplorerState();
    if (_profile.IsBundle) LoadFileTypes();
  }

  /// <summary>
  /// Makes this app the previewer for a file type another app still had taken over. Puts the
  /// old registration back when switched off. Runs elevated.
  /// </summary>
  private void Takeover_Click(object sender, RoutedEventArgs e)
  {
    // The CheckBox binds IsOn one way, so its checked state here is the user's request and the row
    // keeps the old value until reload.
    if (sender is not CheckBox toggle || toggle.DataContext is not HandlerNoteRow row || row.Format == null)
      return;
    bool on = toggle.IsChecked == true;
    MaintenanceStatus.Text = "Applying… approve the Windows prompt if it appears.";

    // The elevation prompt, if any, appears inside Set; the status line above is set before the
    // call.
    var result = HandlerTakeover.Set(row.Format, on);
    MaintenanceStatus.Text = result switch
    {
      TakeoverResult.Done => on
          ? $"This app now handles {row.Format.ExtensionList}. Refresh open folders (F5) to see the change."
          : $"{row.Format.ExtensionList} went back to the app that had them. Refresh open folders (F5) to see the change.",
      TakeoverResult.Cancelled => "Nothing changed for all users: the Windows prompt was cancelled.",
      TakeoverResult.Failed => "The change could not be made. Try again, or repair the app from Installed apps.",
      _ => throw new System.ArgumentOutOfRangeException(nameof(result), result, null)
    };
    // Reloading rebuilds the rows, so a cancelled or failed change shows the switch back in its
    // real state.
    LoadExplorerState();
  }

  /// <summary>Sets one folder window to large-icons view, which is the classic view with thumbnails.</summary>
  private void UseLargeIcons_Click(object sender, RoutedEventArgs e)
  {
    // An unchanged window leaves a hint on how to switch the view by hand; the list is refreshed
    // either way.
    if (sender is Button { Tag: string url } && !ExplorerState.UseLargeIcons(url))
      MaintenanceStatus.Text = "That window could not be changed. In File Explorer, choose View, then Large icons.";
    LoadExplorerState();
  }

  private void OpenPictures_Click(object sender, RoutedEventArgs e) => ExplorerFolders.OpenPictures();

  /// <summary>
  /// Restarts File Explorer so thumbnail and previewer changes take effect without a reboot.
  /// ALWAYS asks first: it closes any open File Explorer window and the taskbar.
  /// </summary>
  private void RefreshThumbnails_Click(object sender, RoutedEventArgs e)
  {
    var result = MsgBox.Show(this,
        "File Explorer will restart and open Explorer windows will close. Continue?",
        _profile.DisplayName, MessageBoxButton.OKCancel, MessageBoxImage.Information);
    // Any answer but OK, including closing the box, leaves File Explorer running.
    if (result != MessageBoxResult.OK) return;
    ShellMaintenance.RefreshThumbnails();
    MaintenanceStatus.Text = "Thumbnail cache cleared. Thumbnails are rebuilt as you open folders.";
  }

  private void OpenLogFolder_Click(object sender, RoutedEventArgs e) =>
      ShellMaintenance.OpenFolder(ShellMaintenance.LogFolder(_profile));

  // --- File Types tab (bundle only) -------------------------------------

  /// <summary>
  /// Turns every file type back on. Store builds set each switch; other builds apply the
  /// switched-off ones in one elevated pass.
  /// </summary>
  private void RestoreDefaults_Click(object sender, RoutedEventArgs e)
  {
    // Store builds keep switches in app settings, so no installer step or elevation is needed.
    if (App.Entitlement.IsStoreBuild)
    {
      foreach (var format in _profile.Formats)
        App.Entitlement.Switches.Set(format.Id, true);
      LoadFileTypes();
      MaintenanceStatus.Text = "Every file type is on.";
      return;
    }

    // Every row is set to on first so the switches show the target state even if elevation is then
    // cancelled.
    foreach (var t in _toggles) t.IsOn = true;   // show the defaults before asking
    // One prompt covering only the file types that still need switching on.
    var changed = _toggles.Where(t => t.IsOn != t.Original).ToList();
    // Nothing was off, so no elevation prompt is shown.
    if (changed.Count == 0)
    {
      MaintenanceStatus.Text = "Every file type is already on.";
      return;
    }
    ApplyFormats(changed);
    // ApplyFormats writes its outcome to the File Types status; it is copied here because that
    // section is not visible.
    MaintenanceStatus.Text = FileTypesStatus.Text;
  }
}
