/*
 * Checks CaptionEditor's lookup, launch settings and path check against empty files created in a
 * temporary folder, which Dispose deletes.
 */
using System.IO;
using Xunit;

namespace EasyPhotoViewer.Tests;

public sealed class CaptionEditorTests : IDisposable
{
    private readonly DirectoryInfo folder = Directory.CreateTempSubdirectory("epv-tests-");

    public void Dispose() => folder.Delete(true);

    private string CreateFile(string name)
    {
        var path = Path.Combine(folder.FullName, name);
        File.WriteAllText(path, "");
        return path;
    }

    [Fact]
    public void PreferredEditorOpensThePhoto()
    {
        var editor = CreateFile("EPC_proto.exe");
        var photo = Path.Combine(folder.FullName, "Beach day.jpg");

        // A preferred path that passes the check is expected back unchanged.
        Assert.Equal(editor, CaptionEditor.FindInstalled(editor));
        var start = CaptionEditor.StartInfo(editor, photo);
        // The editor must be started directly, not through the shell, with the folder holding both
        // files as its working directory.
        Assert.Equal((editor, folder.FullName, false), (start.FileName, start.WorkingDirectory, start.UseShellExecute));
        // The photo path is a single ArgumentList entry, so its space needs no quoting.
        Assert.Equal([photo], start.ArgumentList);
    }

    [Fact]
    public void OnlyAnExistingFullPathToTheEditorIsAccepted()
    {
        // Each case changes one condition: a different file name, a path that does not exist, a
        // name that differs only in case (accepted), and a relative path to a real editor.
        Assert.False(CaptionEditor.IsEditor(CreateFile("notepad.exe")));
        Assert.False(CaptionEditor.IsEditor(Path.Combine(folder.FullName, "EPC_proto.exe")));
        var editor = CreateFile("epc_PROTO.EXE");
        Assert.True(CaptionEditor.IsEditor(editor));
        Assert.False(CaptionEditor.IsEditor(Path.GetRelativePath(Environment.CurrentDirectory, editor)));
    }
}
