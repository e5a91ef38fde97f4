using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace Obmeza;

static class Program
{
    const int APPMODEL_ERROR_NO_PACKAGE = 15700;

    public static string CurrentExe => Assembly.GetExecutingAssembly().Location;
    public static string AppDir => Path.GetDirectoryName(CurrentExe)!;

    // A Store (MSIX) install runs with a package identity; a plain install has none.
    public static bool IsPackaged
    {
        get
        {
            int length = 0;
            try { return Native.GetCurrentPackageFullName(ref length, null) != APPMODEL_ERROR_NO_PACKAGE; }
            catch (EntryPointNotFoundException) { return false; }   // Windows 7 has no package API
        }
    }

    [STAThread]
    static void Main()
    {
        // Looked at before anything saves the settings, so only a fresh install counts.
        bool firstRun = !File.Exists(Path.Combine(Settings.DataDir, "settings.json"));
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        if (Session.SignedIn) _ = Cloud.WarmUpAsync();
        Application.Run(new TrayApp(firstRun));
    }
}
