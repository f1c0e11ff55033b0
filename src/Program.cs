/*
 * Starts the application: opens the startup log, routes unhandled exceptions into one catch,
 * applies an optional --lang culture and runs MainForm until it closes. Any exception that ends
 * the run is logged, sets exit code 1 and shows a plain fallback window with the log path, a log
 * snapshot and an export button.
 */
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Windows.Forms;

namespace Undelete4Free;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        StartupLog.Initialize(args);
        try
        {
            // This handler only writes to the log; e.IsTerminating tells whether the runtime is
            // ending the process.
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
                StartupLog.Write($"Unhandled exception (terminating={e.IsTerminating}): {e.ExceptionObject}");
            // This must run before any window is created. Exceptions on the UI thread leave the
            // message loop and reach the catch below; Mono hands them to ThreadException whatever
            // the mode, so they are thrown again from there.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
            // Capture and Throw rethrow the original exception with its stack trace kept.
            Application.ThreadException += (_, e) => ExceptionDispatchInfo.Capture(e.Exception).Throw();
            // Takes the first argument starting with --lang= in any letter case and keeps all text
            // after the first equals sign, so --lang=de-DE gives de-DE and a bare --lang= gives an
            // empty string, which is skipped.
            string? cultureArg = args.FirstOrDefault(a => a.StartsWith("--lang=", StringComparison.OrdinalIgnoreCase))?.Split('=', 2).ElementAtOrDefault(1);
            if (!string.IsNullOrWhiteSpace(cultureArg))
            {
                try
                {
                    // An unknown name throws CultureNotFoundException, which is ignored so the
                    // system culture stays; otherwise UI text and number and date formatting both
                    // switch.
                    var culture = CultureInfo.GetCultureInfo(cultureArg);
                    CultureInfo.CurrentUICulture = culture;
                    CultureInfo.CurrentCulture = culture;
                }
                catch (CultureNotFoundException) { }
            }
            StartupLog.Write("Effective UI culture=" + CultureInfo.CurrentUICulture.Name);
            StartupLog.Write("WinForms initialization started");
            ApplicationConfiguration.Initialize();
            StartupLog.Write("WinForms initialization completed; MainForm construction started");
            // using disposes the main form once the message loop ends or an exception leaves it.
            using var form = new MainForm();
            StartupLog.Write("MainForm construction completed; entering message loop");
            // The warning waits until the form first appears and uses the form as owner.
            if (StartupLog.FileError != null)
                form.Shown += (_, _) => MessageBox.Show(form, StartupLog.Ui("DiagUnavailable",
                    "Diagnostic file unavailable: {0}", StartupLog.FileError), "Undelete4Free",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            Application.Run(form);
            StartupLog.Write("Message loop exited normally");
        }
        catch (Exception ex)
        {
            // Exit code 1 marks an abnormal end even though Main returns normally.
            StartupLog.Error("Fatal application error", ex);
            Environment.ExitCode = 1;
            // The empty catch below swallows any failure while building or showing this window, so
            // Main still ends with code 1.
            try
            {
                // Under Mono, what the ended message loop left pending would close the dialog at
                // once, so it is handled first.
                Application.DoEvents();
                using var dialog = new Form
                {
                    Text = "Undelete4Free",
                    Width = 720,
                    Height = 440,
                    StartPosition = FormStartPosition.CenterScreen
                };
                var text = new TextBox
                {
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Both,
                    WordWrap = false,
                    Dock = DockStyle.Fill,
                    Text = StartupLog.Ui("DiagFatal", "Undelete4Free encountered an unexpected error and must close.") +
                        "\r\n" + StartupLog.Ui("DiagFile", "Diagnostic file: {0}", StartupLog.FilePath ??
                        StartupLog.Ui("DiagNotAvailable", "not available")) + "\r\n\r\n" + StartupLog.Snapshot()
                };
                var export = new Button
                {
                    Text = StartupLog.Ui("DiagExport", "Export diagnostics…"),
                    Dock = DockStyle.Bottom,
                    Height = 36
                };
                export.Click += (_, _) => StartupLog.Export(dialog);
                dialog.Controls.Add(text);
                dialog.Controls.Add(export);
                // ShowDialog runs its own modal loop, since Application.Run has already returned.
                dialog.ShowDialog();
            }
            catch
            {
            }
        }
    }
}
