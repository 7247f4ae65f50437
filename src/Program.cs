using System.Windows.Forms;

namespace ArkMemoryFinder;

internal static class Program
{
    /// <summary>
    /// Windows Forms needs a single-threaded apartment for its message loop and common dialogs.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }
}
