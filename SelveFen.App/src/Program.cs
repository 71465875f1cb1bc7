/*
 * Sets up WinForms configuration, then runs MainForm's message loop until that form closes.
 */
namespace SelveFen.App;

/// <summary>Starts the WinForms shell.</summary>
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
