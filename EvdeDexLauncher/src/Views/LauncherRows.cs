using System;
using System.Windows;
using System.Windows.Media;
using EvdeDex.Launcher.Services;
using EvdeDex.Licensing;

namespace EvdeDex.Launcher.Views;

// The launcher window's row records: one per line in the Explorer-previews
// list, the handler purchase note, the troubleshooting list and the software
// credits. Each exposes display-ready properties so the XAML binds straight
// to them.

/// <summary>
/// One line in the "Explorer previews" list: a format, which preview owns it,
/// a note explaining the odd cases, and a fix button where there is one.
/// </summary>
/// <param name="Folder">What the entry looks like.</param>
/// <param name="View">The owner of the format.</param>
/// <param name="Note">An explanation when a handler is taking the format, else empty.</param>
/// <param name="Dot">A traffic-light blob saying how good the answer is.</param>
/// <param name="FixVisibility">Hidden unless this entry is worth a fix button.</param>
/// <param name="LocationUrl">URL of the line item's image.</param>
public sealed record ExplorerViewRow(
    string Folder,
    string View,
    string Note,
    Brush Dot,
    Visibility FixVisibility,
    string LocationUrl);

/// <summary>
/// The line that appears once a handler (a shell add-on) is in the picture: its
/// purchase note, and, for a format it handles, a toggle to give the format
/// back to Explorer.
/// </summary>
public sealed record HandlerNoteRow(
    string Text,
    Brush Dot,
    FormatInfo? Format = null,
    bool TakenOver = false)
{
    /// <summary>
    /// Only a row built with a format gets the toggle; a plain purchase note leaves Format null and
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
