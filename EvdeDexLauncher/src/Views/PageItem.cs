/*
 * Holds the bindable state of one numbered page preview. Width, Height and Image notify through
 * Set, while Number and its "Page N" label are fixed. DetailRow is a plain label and value pair.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace EvdeDex.Launcher.Views;

public sealed record DetailRow(string Label, string Value);

public sealed class PageItem(int number) : INotifyPropertyChanged
{
    private double width;
    private double height;
    private ImageSource? image;

    public int Number { get; } = number;
    public string Label => $"Page {Number}";
    public double Width { get => width; set => Set(ref width, value); }
    public double Height { get => height; set => Set(ref height, value); }
    public ImageSource? Image { get => image; set => Set(ref image, value); }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Assigning an equal value raises nothing. The name defaults to the calling property's name,
    /// for example "Width" for the Width setter.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return;

        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
