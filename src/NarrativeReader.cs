/*
 * Opens a separate window that shows read-only text with its own text size controls. The
 * constructor builds a button bar docked above a wrapping text box, and SetPhoto replaces the
 * title and text and returns to the top. Size buttons change the text in steps of 2 within 10 to
 * 56, and Escape or Close shuts the window.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace EasyPhotoViewer;

internal sealed class NarrativeReader : Window
{
    private readonly TextBox reader;

    /// <summary>
    /// fontSize sets only the reader's starting size; the buttons keep the default size.
    /// </summary>
    public NarrativeReader(double fontSize)
    {
        reader = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Padding = new Thickness(18.0, 14.0, 18.0, 14.0),
            BorderThickness = new Thickness(0.0),
            IsUndoEnabled = false
        };
        Width = 760.0;
        Height = 680.0;
        MinWidth = 350.0;
        MinHeight = 280.0;
        // Centering on the owner takes effect only when the caller sets Owner.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        reader.FontSize = fontSize;
        AutomationProperties.SetName(reader, "Full photo narrative");

        var content = new DockPanel();
        var controls = new WrapPanel { Margin = new Thickness(12.0, 10.0, 6.0, 8.0) };
        DockPanel.SetDock(controls, Dock.Top);
        content.Children.Add(controls);
        content.Children.Add(reader);
        AddSizeButton(controls, "Text −", "Decrease narrative text size", -2.0);
        AddSizeButton(controls, "Text +", "Increase narrative text size", 2.0);
        var close = new Button { Content = "Close" };
        close.Click += (_, _) => Close();
        controls.Children.Add(close);
        Content = content;
        Loaded += (_, _) => reader.Focus();
        // PreviewKeyDown tunnels, so Escape is caught even while the text box has focus, and
        // marking it handled keeps the box from receiving it.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        };
    }

    private void AddSizeButton(System.Windows.Controls.Panel controls, string label, string description, double delta)
    {
        var button = new Button { Content = label };
        AutomationProperties.SetName(button, description);
        button.Click += (_, _) =>
        {
            // At 55 one increase gives 56, and at 11 one decrease gives 10; values never leave
            // that range.
            reader.FontSize = Math.Clamp(reader.FontSize + delta, 10.0, 56.0);
            // Focus goes back to the text so keyboard scrolling keeps working after a click.
            reader.Focus();
        };
        controls.Children.Add(button);
    }

    public void SetPhoto(string fileName, string text)
    {
        Title = "Photo Narrative — " + fileName;
        reader.Text = text;
        // The caret and scroll are reset so new text starts at the top, not at the previous
        // photo's position.
        reader.CaretIndex = 0;
        reader.ScrollToHome();
    }
}
