namespace Undelete4Free;

/// <summary>
/// The start-up settings that newer WinForms generates for a project and net48 lacks.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
