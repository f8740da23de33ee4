namespace SmartHub;

/// <summary>
/// On net48 no source generator writes this class, so it holds the WinForms start-up defaults by hand.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
