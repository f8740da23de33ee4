/*
 * Applies the project's WinForms startup settings, then runs the main window until it closes.
 */
namespace SmartHub;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new SmartHubWindow());
    }
}
