/*
 * A two-step modal guide that shows how to switch File Explorer to a thumbnail view and then turn
 * on its preview pane. The single _step field drives everything: ShowStep redraws the texts,
 * buttons and Coach hint from it, and Back and Next only change _step before calling ShowStep. On
 * the second step, Next opens Explorer on Pictures and closes the window with DialogResult true.
 */
using System.Diagnostics;
using System.Windows;
using EvdeDex.Licensing;

namespace EvdeDex.Launcher.Views;

public partial class SetupWizard : Window
{
    /// <summary>
    /// Holds 0 or 1; ShowStep treats any value other than 0 as the second step.
    /// </summary>
    private int _step;

    public SetupWizard()
    {
        InitializeComponent();
        // Runs after InitializeComponent because ShowStep writes to the named controls it creates.
        ShowStep();
    }

    // One callout at a time, pointing at the control to click.
    private void ShowStep()
    {
        var first = _step == 0;
        StepCount.Text = first ? "Step 1 of 2" : "Step 2 of 2";
        BackButton.Visibility = first ? Visibility.Hidden : Visibility.Visible;
        NextButton.Content = first ? "Next" : "Open File Explorer";
        Coach.Hint = first ? ExplorerHint.Thumbnails : ExplorerHint.PreviewPane;

        if (first)
        {
            StepTitle.Text = "Switch to a thumbnail view";
            StepBody.Text = "Details and List show names only. Picture thumbnails appear in the icon views.";
            Callout.Text = "In File Explorer, click the View tab, then choose Extra large icons or Large icons.";
        }
        else
        {
            // Uses the first extension of the first format, falling back to an empty string
            // instead of throwing when there are no formats or extensions.
            var sampleExtension = App.Profile.Formats.FirstOrDefault()?.Extensions.FirstOrDefault() ?? "";
            StepTitle.Text = "Turn on the preview pane";
            StepBody.Text = "The pane on the right shows the selected file without opening another app.";
            Callout.Text = $"On the View tab, click Preview pane. Alt+P does the same thing. Then click a {sampleExtension} file.";
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        _step = 0;
        ShowStep();
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_step == 0)
        {
            _step = 1;
            ShowStep();
            return;
        }
        ExplorerFolders.OpenPictures();
        // Back never closes the window, so a true result means the user finished through Next.
        DialogResult = true;
        Close();
    }
}

// Opens File Explorer on the Pictures folder.
public static class ExplorerFolders
{
    /// <summary>
    /// The shell starts Explorer and the launcher does not wait for it; the returned Process, which
    /// may be null, is disposed at once.
    /// </summary>
    public static void OpenPictures() =>
        Process.Start(new ProcessStartInfo("explorer.exe", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures))
        {
            UseShellExecute = true,
        })?.Dispose();
}
