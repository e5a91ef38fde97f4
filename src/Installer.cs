/*
 * Controls whether the app starts at sign-in and starts its uninstall. Packaged builds use a named
 * startup task; unpacked builds use a per-user Run registry value. Every change to the startup
 * state is also written to Settings and saved. Uninstall first turns off start-up and clears the
 * session. It then opens the system apps page or launches the uninstaller found in the application
 * directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Obmeza;

static class Installer
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string StoreStartupTask = "ObmezaStartup";

    static string Uninstaller => Path.Combine(Program.AppDir, "unins000.exe");

    public static bool StartsWithWindows()
    {
        if (Program.IsPackaged)
        {
            try
            {
                // Blocks on the asynchronous call; any exception here reports the app as not
                // starting with Windows.
                var task = Windows.ApplicationModel.StartupTask.GetAsync(StoreStartupTask).AsTask()
                    .GetAwaiter().GetResult();
                return task.State == Windows.ApplicationModel.StartupTaskState.Enabled
                    || task.State == Windows.ApplicationModel.StartupTaskState.EnabledByPolicy;
            }
            catch { return false; }
        }
        using var key = Registry.CurrentUser.OpenSubKey(RunKey);
        // Only whether the value exists matters. A missing Run key gives null and so false.
        return key?.GetValue("Obmeza") != null;
    }

    public static void SetStartWithWindows(bool on)
    {
        if (Program.IsPackaged)
        {
            try
            {
                var task = Windows.ApplicationModel.StartupTask.GetAsync(StoreStartupTask).AsTask()
                    .GetAwaiter().GetResult();
                if (on) task.RequestEnableAsync().AsTask().GetAwaiter().GetResult();
                else task.Disable();
            }
            catch { }
            // The requested state is stored even when the startup-task call threw.
            Settings.Current.StartWithWindows = on;
            Settings.Save();
            return;
        }
        using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
        {
            // The path is quoted so an install path containing spaces survives as one command-line
            // argument.
            if (on) key.SetValue("Obmeza", "\"" + Program.CurrentExe + "\"");
            else key.DeleteValue("Obmeza", false);
        }
        Settings.Current.StartWithWindows = on;
        Settings.Save();
    }

    public static bool Uninstall()
    {
        SetStartWithWindows(false);
        Session.Clear();
        if (Program.IsPackaged)
        {
            // MSIX can't run an uninstaller — Windows owns the install.
            Process.Start(new ProcessStartInfo("ms-settings:appsfeatures") { UseShellExecute = true });
            return true;
        }
        // Returns true once the process is launched, without waiting for the uninstall to finish.
        if (!File.Exists(Uninstaller)) return false;
        Process.Start(new ProcessStartInfo(Uninstaller) { UseShellExecute = true });
        return true;
    }
}
