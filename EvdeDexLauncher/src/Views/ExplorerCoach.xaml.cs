/*
 * Shows coaching marks for one of two File Explorer settings. The icon and large-icon marks cover
 * thumbnails, and the preview mark covers the preview pane. ApplyHint sets the marks' visibility
 * from Hint.
 */
using System.Windows;
using System.Windows.Controls;

namespace EvdeDex.Launcher.Views;

public enum ExplorerHint { Thumbnails, PreviewPane }

public partial class ExplorerCoach : UserControl
{
    public static readonly DependencyProperty HintProperty = DependencyProperty.Register(
        nameof(Hint), typeof(ExplorerHint), typeof(ExplorerCoach),
        new PropertyMetadata(ExplorerHint.Thumbnails, (d, _) => ((ExplorerCoach)d).ApplyHint()));

    public ExplorerHint Hint
    {
        get => (ExplorerHint)GetValue(HintProperty);
        set => SetValue(HintProperty, value);
    }

    public ExplorerCoach()
    {
        InitializeComponent();
        // A property's default value raises no change callback, so the initial Thumbnails marks
        // must be applied here.
        ApplyHint();
    }

    private void ApplyHint()
    {
        var thumbnails = Hint == ExplorerHint.Thumbnails;
        IconsMark.Visibility = thumbnails ? Visibility.Visible : Visibility.Collapsed;
        LargeMark.Visibility = thumbnails ? Visibility.Visible : Visibility.Collapsed;
        PreviewMark.Visibility = thumbnails ? Visibility.Collapsed : Visibility.Visible;
    }
}
