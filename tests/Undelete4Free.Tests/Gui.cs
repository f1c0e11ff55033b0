using System.Reflection;
using System.Runtime.ExceptionServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Undelete4Free.Tests;

/// <summary>
/// One UI thread with a message loop for all tests (run them under xvfb-run), and the closing of
/// modal dialogs that a test meets.
/// </summary>
internal static class Gui
{
    private static readonly Lazy<SynchronizationContext> Context = new(StartThread);

    /// <summary>
    /// Runs body on the UI thread and waits for it, rethrowing what it throws.
    /// </summary>
    public static void Run(Func<Task> body, int seconds = 180)
    {
        var done = new TaskCompletionSource<bool>();
        Context.Value.Post(async _ =>
        {
            try { await body(); done.SetResult(true); }
            catch (Exception ex) { done.SetException(ex); }
        }, null);
        if (!done.Task.Wait(TimeSpan.FromSeconds(seconds))) throw new TimeoutException("UI test did not finish");
        if (done.Task.Exception is { } error) ExceptionDispatchInfo.Capture(error.InnerException!).Throw();
    }

    /// <summary>
    /// Keeps the message loop running until condition holds.
    /// </summary>
    public static async Task Until(Func<bool> condition, int seconds = 120)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met in time");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Answers the next modal dialog with close and returns its message (a MessageBox's text, else
    /// the form's caption). Start it before the action that opens the dialog, and await it after.
    /// </summary>
    public static async Task<string> NextDialog(Action<Form>? close = null, int seconds = 60)
    {
        Form? dialog = null;
        await Until(() => (dialog = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible)) != null, seconds);
        var text = dialog!.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(dialog) as string ?? dialog.Text;
        if (close != null) close(dialog); else dialog.Close();
        return text;
    }

    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)!.GetValue(owner)!;

    private static SynchronizationContext StartThread()
    {
        SynchronizationContext? context = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            ApplicationConfiguration.Initialize();
            context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            ready.Set();
            Application.Run();
        }) { IsBackground = true, Name = "UI" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return context!;
    }
}
