namespace WorkshopManager;

/// <summary>
/// What .NET 6+ generates for a Windows Forms program; net48 has no generator for it.
/// </summary>
internal static class ApplicationConfiguration
{
    internal static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
