using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using EvdeDex.Launcher.Views;
using EvdeDex.Licensing;

namespace EvdeDex.Launcher.Services;

/// <summary>
/// The result of one render call: the page files written, in page order, the page count, and what
/// the renderer reported about the file.
/// </summary>
public sealed record PagesResult(
    IReadOnlyList<string> Files,
    int PageCount,
    string Kind,
    IReadOnlyList<DetailRow> Details,
    string? Error);

/// <summary>
/// Renders pages through the format's shell library, the same code Explorer's previewer runs.
/// </summary>
public static class RendererService
{
    private const int ReportChars = 4096;

    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private delegate int RenderPagesFn(string path, string formatId, int firstPage, int pageCount, int edge,
        string outDir, int countAll, StringBuilder report, int reportChars);

    /// <summary>The format's shell library in the app's folder; the renderer programs sit beside it.</summary>
    public static string ShellDllPath(FormatInfo format) => Path.Combine(AppContext.BaseDirectory, format.SharedDll);

    public static string TempDirectory()
    {
        var dir = Path.Combine(Path.GetTempPath(), App.Profile.StorageName);
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Deletes a file; null, missing or locked is passed over.</summary>
    public static void TryDelete(string? path)
    {
        if (path == null)
        {
            return;
        }
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Writes page{N}.png (N 1-based) into outDir for pageCount pages from firstPage (0-based).
    /// PageCount is the document's page count when countAll is set, the pages written otherwise.
    /// </summary>
    public static Task<PagesResult> RenderPagesAsync(string path, FormatInfo format, int firstPage, int pageCount,
        int edge, string outDir, bool countAll) =>
        Task.Run(() => RenderPages(path, format, firstPage, pageCount, edge, outDir, countAll));

    private static PagesResult RenderPages(string path, FormatInfo format, int firstPage, int pageCount,
        int edge, string outDir, bool countAll)
    {
        Directory.CreateDirectory(outDir);
        var dll = ShellDllPath(format);
        var report = new StringBuilder(ReportChars);
        int rendered;
        try
        {
            // Loaded by full path from the app's folder, as the takeover and store checks load it.
            var export = NativeLibrary.GetExport(NativeLibrary.Load(dll), "EvdeDex_RenderPages");
            var render = Marshal.GetDelegateForFunctionPointer<RenderPagesFn>(export);
            rendered = render(path, format.Id, firstPage, pageCount, edge, outDir, countAll ? 1 : 0, report, ReportChars);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            return new PagesResult(Array.Empty<string>(), 0, "", Array.Empty<DetailRow>(),
                $"{Path.GetFileName(dll)} is missing or does not match this app.");
        }

        // One "Label: Value" line per fact; Kind and Error have their own places.
        var kind = "";
        string? error = null;
        var details = new List<DetailRow>();
        foreach (var line in report.ToString().Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var colon = line.IndexOf(':');
            if (colon <= 0)
            {
                continue;
            }
            var label = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            if (label == "Kind")
            {
                kind = value;
            }
            else if (label == "Error")
            {
                error = value;
            }
            else
            {
                details.Add(new DetailRow(label, value));
            }
        }

        if (rendered < 0)
        {
            return new PagesResult(Array.Empty<string>(), 0, kind, details, error ?? "The renderer could not read this file.");
        }
        var files = Enumerable.Range(firstPage + 1, pageCount)
            .Select(n => Path.Combine(outDir, $"page{n}.png"))
            .Where(File.Exists)
            .ToArray();
        return new PagesResult(files, rendered, kind, details, error);
    }
}
