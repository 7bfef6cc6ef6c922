/*
 * Creates the viewer window and, after it has loaded, passes any first command-line argument to
 * OpenAsync.
 */
using System.Windows;

namespace EasyPhotoViewer;

public static class App
{
    [STAThread]
    public static void Main(string[] args)
    {
        var application = new Application();
        var window = new ViewerWindow();
        if (args.Length > 0) window.Loaded += async (_, _) => await window.OpenAsync(args[0]);
        application.Run(window);
    }
}
