/*
 * Lists the photos in the same folder as a given file, in numeric-aware name order. List
 * enumerates only the folder's top level and keeps supported extensions plus the given file
 * itself. It sorts names with StrCmpLogicalW, so "IMG2" comes before "IMG10". On I/O, access or
 * argument errors it returns just the given path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace EasyPhotoViewer;

public static class PhotoFolder
{
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg", ".jpeg", ".tif", ".tiff", ".heic", ".heif", ".bmp", ".png"
    };
    /// <summary>
    /// Filter strings pair a description with its patterns, separated by "|".
    /// </summary>
    public const string FileFilter = "Photos|*.jpg;*.jpeg;*.tif;*.tiff;*.heic;*.heif;*.bmp;*.png" + "|All files|*.*";

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int StrCmpLogicalW(string left, string right);

    public static string[] List(string photoPath)
    {
        try
        {
            var files = Directory.EnumerateFiles(Path.GetDirectoryName(photoPath)!, "*", SearchOption.TopDirectoryOnly)
                .Where(file => Extensions.Contains(Path.GetExtension(file)) ||
                               StringComparer.OrdinalIgnoreCase.Equals(photoPath, file))
                .ToArray();
            Array.Sort(files, (left, right) =>
            {
                var comparison = StrCmpLogicalW(Path.GetFileName(left), Path.GetFileName(right));
                // Names equal under the logical compare fall back to an ordinal full-path
                // comparison, which gives a fixed order.
                return comparison != 0 ? comparison : StringComparer.Ordinal.Compare(left, right);
            });
            return files;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // On failure, the list holds only the opened photo.
            return [photoPath];
        }
    }
}
