/*
 * Looks for the uninstaller registered for the folder this program runs from. The per-user hive is
 * searched before the machine hive, each in its 64-bit and then its 32-bit view. The first
 * Uninstall entry whose InstallLocation matches the base directory and whose uninstaller file
 * exists wins; otherwise the result is null.
 */
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace EasyPhotoViewer;

public static class InstalledViewer
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    public static string? FindUninstaller()
    {
        // Trailing separators are trimmed on both sides, so a location with or without a closing
        // separator still matches, ignoring case.
        var folder = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using var root = RegistryKey.OpenBaseKey(hive, view);
                    using var uninstall = root.OpenSubKey(UninstallKey);
                    if (uninstall is null) continue;
                    foreach (var name in uninstall.GetSubKeyNames())
                    {
                        using var entry = uninstall.OpenSubKey(name);
                        if (entry?.GetValue("InstallLocation") is not string location ||
                            !string.Equals(Path.TrimEndingDirectorySeparator(location), folder, StringComparison.OrdinalIgnoreCase) ||
                            entry.GetValue("UninstallString") is not string command)
                            continue;
                        // A quoted command yields the text up to the next quote, which drops any
                        // switches. An unquoted command is used whole, so arguments in it make
                        // File.Exists fail and the entry is skipped.
                        var uninstaller = command.StartsWith('"') ? command[1..].Split('"')[0] : command.Trim();
                        if (File.Exists(uninstaller)) return uninstaller;
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
                {
                }
            }
        return null;
    }
}
