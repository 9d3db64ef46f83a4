using System.Windows;
using System.Windows.Threading;
using EvdeDex.Licensing;

namespace EvdeDex.Launcher.Services;

/// <summary>
/// Polls entitlement state and calls back on the UI thread when it changes, so the window can reflect a
/// licence picked up by another process or a trial running out while it sits open.
/// </summary>
public static class LicenseWatcher
{
  /// <summary>How often the state is reread.</summary>
  private static readonly TimeSpan Interval = TimeSpan.FromSeconds(2);

  public static void Attach(Window window, Action refresh)
  {
    // The first reading is taken at attach time, so the first refresh comes only after a real
    // change.
    var last = Signature();
    var timer = new DispatcherTimer { Interval = Interval };
    // Refresh runs only when the signature differs, however often ticks and activations arrive.
    void Check() { var now = Signature(); if (now != last) { last = now; refresh(); } }
    timer.Tick += (_, _) => Check();
    // Activation checks at once, so a change made in another window shows on return without
    // waiting for the next tick.
    window.Activated += (_, _) => Check();
    // The timer starts on Loaded and stops on Closed, so it does not keep polling a closed window.
    window.Loaded += (_, _) => timer.Start();
    window.Closed += (_, _) => timer.Stop();
  }

  // What can change without anything moving the window: the kind, the days, and what it came from.
  private static string Signature()
    => string.Join(",", App.Entitlement.PerFormat().Select(p => $"{p.State.Kind}:{p.State.DaysLeft}:{p.State.LicensedVia}"));
}
