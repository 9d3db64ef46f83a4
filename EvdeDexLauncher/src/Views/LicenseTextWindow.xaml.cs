/*
 * Shows one component's license text in a window titled after that component. The given files are
 * read in the constructor and joined with a blank line between them. An empty list shows a
 * not-found message instead.
 */
using System.IO;
using System.Windows;

namespace EvdeDex.Launcher.Views;

public partial class LicenseTextWindow : Window
{
    public LicenseTextWindow(string component, IReadOnlyList<string> files)
    {
        InitializeComponent();
        Title = component + " license";
        HeadingText.Text = component + " license";
        LicenseText.Text = files.Count == 0
            ? "The license text was not found in the install folder's licenses directory."
            : string.Join(Environment.NewLine + Environment.NewLine, files.Select(File.ReadAllText));
    }
}
