/*
 * Creates or updates a Start Menu shortcut to the running executable, but only when that
 * executable lies under the Program Files subfolder; otherwise it returns without doing anything.
 */
using System.IO;

namespace QuaroMex.Windows.Services;

internal static class StartMenuRegistration
{
    public static void Ensure()
    {
        var exe = Environment.ProcessPath;
        var programFiles = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "iConnectRU");
        // GetFullPath resolves relative segments before the case-insensitive prefix test, so a
        // null, blank or outside path skips registration.
        if (string.IsNullOrWhiteSpace(exe) ||
            !Path.GetFullPath(exe).StartsWith(programFiles, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        var directory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Programs), "iConnectRU");
        Directory.CreateDirectory(directory);
        var shortcutPath = Path.Combine(directory, "iConnectRU.lnk");
        // The shortcut is built through the WScript.Shell COM object with late-bound dynamic
        // calls, so a missing ProgID throws.
        var shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("Windows Script Host недоступен");
        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic shortcut = shell.CreateShortcut(shortcutPath);
        shortcut.TargetPath = exe;
        // The working directory is the install folder, even when the executable sits deeper inside
        // it.
        shortcut.WorkingDirectory = programFiles;
        shortcut.Description = "Семейный VPN iConnectRU";
        shortcut.Save();
    }
}
