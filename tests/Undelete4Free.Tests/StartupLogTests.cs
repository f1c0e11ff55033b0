/*
 * Runs the built program under mono and checks its diagnostics log: the arguments, the resolved UI
 * culture, the startup milestones, and the fatal path when there is no display. Other tests call
 * StartupLog in the same process. They cover falling back to memory when the log folder cannot be
 * made, localized text with fallbacks, the error logged and rethrown by Create, and saving the log
 * through the export dialog. Each process run gets its own temporary XDG_DATA_HOME, so the runs
 * never share a log file.
 */
using System.Diagnostics;
using System.Globalization;

namespace Undelete4Free.Tests;

public class StartupLogTests
{
    private static readonly string Exe = typeof(MainForm).Assembly.Location;

    /// <summary>
    /// Starts the program with its log under dataHome and returns the log once it holds until
    /// (or the program has ended), then ends the program.
    /// </summary>
    private static (string Log, int? ExitCode) Start(string dataHome, string until, string args = "", bool display = true)
    {
        // UseShellExecute must be false for EnvironmentVariables to be passed to the child.
        var info = new ProcessStartInfo("mono", $"\"{Exe}\" {args}") { UseShellExecute = false };
        info.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
        if (!display) info.EnvironmentVariables.Remove("DISPLAY");
        var logFile = Path.Combine(dataHome, "Undelete4Free", "diagnostics.log");
        using var p = Process.Start(info)!;
        // A log that does not exist yet, or cannot be read at that moment, counts as empty so that
        // polling can continue.
        string Log() { try { return File.ReadAllText(logFile); } catch (IOException) { return ""; } }
        // Polls every 100 ms for at most about 60 seconds, stopping early once the marker appears
        // or the process exits.
        for (int i = 0; i < 600 && !Log().Contains(until) && !p.HasExited; i++) Thread.Sleep(100);
        // With a display the program keeps running, so this only checks whether it has exited;
        // without one it waits up to 60 s for it to exit.
        bool ended = p.WaitForExit(display ? 0 : 60_000);
        if (!ended) p.Kill();
        // ExitCode is null whenever the process had to be killed.
        return (Log(), ended ? p.ExitCode : null);
    }

    private static string TempFolder() => Path.Combine(Path.GetTempPath(), "u4f-log-" + Guid.NewGuid().ToString("N"));

    [Theory]
    [InlineData("de-DE", "de-DE")]
    [InlineData("zz-ZZ", null)]
    public void StartWritesTheLogInTheChosenCulture(string lang, string? expected)
    {
        var (log, _) = Start(TempFolder(), "Drive list displayed", "--lang=" + lang);
        Assert.Contains("Arguments=--lang=" + lang, log);
        // Culture zz-ZZ cannot be resolved, so the current UI culture is expected instead; the
        // trailing newline, after CRs are removed, makes the culture name match in full.
        Assert.Contains("Effective UI culture=" + (expected ?? CultureInfo.CurrentUICulture.Name) + "\n", log.Replace("\r", ""));
        Assert.Contains("Main window shown", log);
        Assert.Contains("Drive list displayed", log);
    }

    [Fact]
    public void StartWithoutDisplayEndsWithTheFatalError()
    {
        var (log, exitCode) = Start(TempFolder(), "Fatal application error", display: false);
        Assert.Contains("Fatal application error", log);
        Assert.Equal(1, exitCode);
    }

    [Fact]
    public void UnwritableLogFolderKeepsTheLogInMemory()
    {
        var blocker = Path.GetTempFileName();
        var old = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // Pointing the data home at an existing file makes it impossible to create the log folder
        // under it.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", blocker);
        try
        {
            StartupLog.Initialize(["--x"]);
            StartupLog.Write("after start");
            Assert.NotNull(StartupLog.FileError);
            Assert.Null(StartupLog.FilePath);
            Assert.Contains("after start", StartupLog.Snapshot());
        }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", old); }
    }

    [Fact]
    public void UiFallsBackAndCreateRethrows()
    {
        // An unknown key uses the fallback format, while a known key uses its localized text
        // rather than the fallback.
        Assert.Equal("fallback 7", StartupLog.Ui("NoSuchKey", "fallback {0}", 7));
        Assert.Equal(L.F("DiagFile", "x"), StartupLog.Ui("DiagFile", "other {0}", "x"));
        var error = Assert.Throws<InvalidOperationException>(() => StartupLog.Create<Control>("Broken", () => throw new InvalidOperationException("boom")));
        Assert.Contains("Broken construction failed: System.InvalidOperationException: boom", StartupLog.Snapshot());
    }

    [Fact]
    public void ExportSavesTheLog() => Gui.Run(async () =>
    {
        var target = TempFolder() + ".txt";
        StartupLog.Write("line to export");
        using var owner = new Form();
        var dialog = Gui.NextDialog(f =>
        {
            var all = new List<Control>();
            void Walk(Control c) { foreach (Control x in c.Controls) { all.Add(x); Walk(x); } }
            Walk(f);
            // Picks the editable combo box of exactly the ComboBox type as the file-name field,
            // then presses Save.
            all.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown && c.GetType() == typeof(ComboBox)).Text = target;
            all.OfType<Button>().First(b => b.Text.Contains("Save")).PerformClick();
        });
        // Posting the call queues Export on the message loop, so this method reaches await dialog
        // before Export runs.
        SynchronizationContext.Current!.Post(_ => StartupLog.Export(owner), null);
        await dialog;
        // The file may appear only after the dialog closes, so this polls for it.
        await Gui.Until(() => File.Exists(target));
        Assert.Contains("line to export", File.ReadAllText(target));
    });
}
