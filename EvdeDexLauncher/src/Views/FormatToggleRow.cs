using System.ComponentModel;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Interop;
using EvdeDex.Launcher.Services;
using EvdeDex.Licensing;
using MessageBox = System.Windows.MessageBox;

namespace EvdeDex.Launcher.Views;

/// <summary>
/// One row in the window's formats picker, bound two ways: the check box
/// mirrors <see cref="IsOn"/>, and toggling the box writes back here.
/// </summary>
public sealed class FormatToggleRow : INotifyPropertyChanged
{
    bool _isOn;

    public FormatToggleRow(FormatInfo format, bool isOn, string note, bool hasLeftovers)
    {
        Format = format;
        _isOn = isOn;
        // Original is fixed at construction and IsOn moves on its own, so comparing the two finds
        // the toggles the user flipped.
        Original = isOn;
        Note = note;
        // Computed once here; a handler that lets go of the format while the picker is open leaves
        // the marker showing.
        LeftoverVisibility = hasLeftovers ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Visible while another handler still holds this format.</summary>
    public Visibility LeftoverVisibility { get; }

    public FormatInfo Format { get; }

    // Whether this format was being previewed when the picker opened, so the footer can
    // count only the toggles the user actually flipped.
    public bool Original { get; }
    public string Name => Format.DisplayName;
    public string FriendlyName => Format.FriendlyName;
    public string Extensions => Format.ExtensionList;

    /// <summary>A second note under this format's friendly name, when there is one
    /// to show.</summary>
    public string Note { get; }
    /// <summary>
    /// This tests Length without a null check, so callers must pass an empty string rather than
    /// null when there is no note.
    /// </summary>
    public Visibility NoteVisibility => Note.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

    public bool IsOn
    {
        get => _isOn;
        set
        {
            // Returning early on an unchanged value keeps a two-way binding from firing a change
            // event back into the check box.
            if (_isOn == value) return;
            _isOn = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOn)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
