namespace EvdeDex.Launcher.Services;

/// <summary>A test render: the image bytes plus findings about the file.</summary>
public sealed record FileTestResult(byte[] Image, IReadOnlyList<string> Findings);
