using System.Text;

namespace Undelete4Free;

/// <summary>
/// The diagnostic log of one run: kept in memory and, where the folder can be written, in
/// Undelete4Free\diagnostics.log under the local application data folder. Write is called from
/// worker threads too.
/// </summary>
internal static class StartupLog
{
    private static readonly object Gate = new();
    private static readonly StringBuilder Lines = new();

    public static string? FilePath { get; private set; }
    /// <summary>
    /// Why the log file could not be written; null while it can.
    /// </summary>
    public static string? FileError { get; private set; }

    public static void Initialize(string[] args)
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Undelete4Free");
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "diagnostics.log");
            // A fresh file for every run.
            File.WriteAllText(path, "");
            FilePath = path;
        }
        catch (Exception ex) { FileError = ex.Message; }
        Write($"Undelete4Free {typeof(StartupLog).Assembly.GetName().Version} started");
        Write($"OS={Environment.OSVersion}; runtime={Environment.Version}{(Type.GetType("Mono.Runtime") != null ? " (Mono)" : "")}; 64-bit={Environment.Is64BitProcess}");
        Write("Arguments=" + string.Join(" ", args));
    }

    public static void Write(string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.CurrentManagedThreadId}] {message}";
        lock (Gate)
        {
            Lines.AppendLine(line);
            if (FilePath is null) return;
            try { File.AppendAllText(FilePath, line + Environment.NewLine); }
            catch (Exception ex) { FileError = ex.Message; FilePath = null; }
        }
    }

    public static void Error(string message, Exception ex) => Write(message + ": " + ex);

    public static string Snapshot()
    {
        lock (Gate) return Lines.ToString();
    }

    /// <summary>
    /// Never throws: it also runs while the program is failing, when the resources may not load.
    /// </summary>
    public static string Ui(string key, string fallback, params object?[] args)
    {
        try
        {
            var text = L.T(key);
            return string.Format(text == key ? fallback : text, args);
        }
        catch
        {
            try { return string.Format(fallback, args); }
            catch { return fallback; }
        }
    }

    public static void Export(IWin32Window owner)
    {
        using var dialog = new SaveFileDialog
        {
            Filter = Ui("DiagExportFilter", "Text files (*.txt)|*.txt|All files (*.*)|*.*"),
            FileName = "diagnostics.txt"
        };
        if (dialog.ShowDialog(owner) != DialogResult.OK) return;
        try { File.WriteAllText(dialog.FileName, Snapshot()); }
        catch (Exception ex)
        {
            MessageBox.Show(owner, Ui("DiagExportFailed", "The diagnostics could not be saved: {0}", ex.Message),
                "Undelete4Free", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    public static T Create<T>(string name, Func<T> create)
    {
        Write(name + " construction started");
        try
        {
            var result = create();
            Write(name + " construction completed");
            return result;
        }
        catch (Exception ex)
        {
            Error(name + " construction failed", ex);
            throw;
        }
    }
}
