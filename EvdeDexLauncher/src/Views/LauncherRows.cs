using System;
using System.Windows;
using System.Windows.Media;
using EvdeDex.Launcher.Services;
using EvdeDex.Licensing;

namespace EvdeDex.Launcher.Views;

// The launcher window's row records: one per line in the open-folders
// list, the handler notes, the troubleshooting list and the software
// credits. Each exposes display-ready properties so the XAML binds straight
// to them.

/// <summary>
/// One line in the "Open folders" list: an Explorer window, its view, whether
/// that view shows thumbnails, and a Use large icons button where it does not.
/// </summary>
/// <param name="Folder">The window's folder name.</param>
/// <param name="View">The window's view, as ExplorerState.Describe names it.</param>
/// <param name="Note">Whether thumbnails show in this view.</param>
/// <param name="Dot">A traffic-light blob saying how good the answer is.</param>
/// <param name="FixVisibility">Hidden unless the view shows no thumbnails.</param>
/// <param name="LocationUrl">The window's location URL, which the button switches.</param>
public sealed record ExplorerViewRow(
    string Folder,
    string View,
    string Note,
    Brush Dot,
    Visibility FixVisibility,
    string LocationUrl);

/// <summary>
/// The line that appears once a handler (a shell add-on) is in the picture: its
/// note, and, for a format it handles, a toggle that takes the format over
/// or gives it back to the app that had it.
/// </summary>
public sealed record HandlerNoteRow(
    string Text,
    Brush Dot,
    FormatInfo? Format = null,
    bool TakenOver = false)
{
    /// <summary>
    /// Only a row built with a format gets the toggle; a plain note leaves Format null and
    /// the switch collapsed.
    /// </summary>
    public Visibility SwitchVisibility =>
        Format is not null ? Visibility.Visible : Visibility.Collapsed;
}

/// <summary>
/// One line on the troubleshooting list, fed by a read-only <see cref="CheckResult"/>
/// plus whether its fix button has anything to offer.
/// </summary>
public sealed record TroubleshootRow(CheckResult Check, Brush Dot)
{
    /// <summary>
    /// These pass-throughs read the check each time and raise no change events, so a row shows its
    /// check as it was when the list was bound.
    /// </summary>
    public string Title => Check.Title;
    public string Detail => Check.Detail;
    public string FixLabel => Check.FixLabel;
    /// <summary>
    /// The button shows for every fix except None; FixLabel is still read when the button is
    /// collapsed.
    /// </summary>
    public Visibility FixVisibility =>
        Check.Fix == FixAction.None ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// An unknown status throws rather than showing a blank label, so a new CheckStatus value must
    /// be added here before it can reach the list.
    /// </summary>
    public string StatusLabel => Check.Status switch
    {
        CheckStatus.Ok => "OK",
        CheckStatus.Info => "Note",
        CheckStatus.Warning => "Needs attention",
        CheckStatus.Problem => "Problem",
        _ => throw new ArgumentOutOfRangeException(nameof(Check), Check.Status, null),
    };
}

/// <summary>
/// One line on the credits list. Wraps a credit, and the visibility flag
/// hides the note line of an entry that has none.
/// </summary>
public sealed record CreditRow(CreditInfo Credit)
{
    public string Name => Credit.Name;
    public string Version => Credit.Version;
    public string License => Credit.License;
    public string Url => Credit.Url;
    public string Note => Credit.Note;
    /// <summary>
    /// A null, empty or whitespace-only note all collapse the line, so an entry of spaces shows no
    /// gap.
    /// </summary>
    public Visibility NoteVisibility =>
        string.IsNullOrWhiteSpace(Credit.Note) ? Visibility.Collapsed : Visibility.Visible;
}
