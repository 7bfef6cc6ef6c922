/*
 * Finds an installed caption editor and builds the start info that opens a photo in it.
 * FindInstalled checks candidates in a fixed order: the caller's preferred path, then the
 * InstallLocation of a fixed uninstall registry entry, then a fixed folder under each Program
 * Files root. Every candidate must pass IsEditor before it is returned. StartInfo launches the
 * editor without the shell, runs it from the editor's own folder and passes the photo as a single
 * argument.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using Microsoft.Win32;

namespace EasyPhotoViewer;

public static class CaptionEditor
{
    public const string ExecutableName = "EPC_proto.exe";
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{A2311742-278A-4208-B7A7-233A15A3570B}_is1";

    /// <summary>
    /// Only an absolute path to an existing file whose name matches ExecutableName, ignoring case,
    /// is accepted; a relative path or a file with another name fails even if it exists.
    /// </summary>
    public static bool IsEditor(string? path)
        => path != null && Path.IsPathFullyQualified(path) && File.Exists(path) &&
           string.Equals(Path.GetFileName(path), ExecutableName, StringComparison.OrdinalIgnoreCase);

    public static string? FindInstalled(string? preferred)
    {
        // A valid preferred path wins before any registry or disk probing.
        if (IsEditor(preferred)) return preferred;
        // The search runs current user before local machine and the 64-bit view before the 32-bit
        // one, so a per-user install is found first.
        foreach (var hive in new[] { RegistryHive.CurrentUser, RegistryHive.LocalMachine })
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                // Only these three error kinds skip the current hive and view; any other exception
                // propagates to the caller.
                try
                {
                    using var root = RegistryKey.OpenBaseKey(hive, view);
                    using var key = root.OpenSubKey(UninstallKey);
                    // A missing key, a non-string value and an empty string all fall through to
                    // the next view.
                    if (key?.GetValue("InstallLocation") is string location && location.Length > 0)
                    {
                        var candidate = Path.Combine(location, ExecutableName);
                        if (IsEditor(candidate)) return candidate;
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SecurityException)
                {
                }
            }
        foreach (var folder in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            var root = Environment.GetFolderPath(folder);
            // An empty path means the folder isn't available on this system, so there is nothing
            // to combine.
            if (root.Length == 0) continue;
            var candidate = Path.Combine(root, "Easy Photo Caption", ExecutableName);
            if (IsEditor(candidate)) return candidate;
        }
        return null;
    }

    /// <summary>
    /// ArgumentList passes the photo as one argument, so spaces in its path don't split it; the
    /// null-forgiving directory assumes a full path such as FindInstalled returns.
    /// </summary>
    public static ProcessStartInfo StartInfo(string editor, string photo)
    {
        return new ProcessStartInfo(editor)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(editor)!,
            ArgumentList = { photo }
        };
    }
}
