/*
 * Shows a MetadataReport as collapsible groups of tags with a search box above them. Reset clears
 * the groups and disables search, and SetReport stores a report and renders it. Every text change
 * re-renders while a report is loaded. Render filters tags by whitespace-separated terms and
 * builds one Expander per group, and a group's fields are created only when it is first expanded.
 * Within a group, fields are added in batches of BatchSize behind a "Show more" button, and each
 * field builds its details only on its own first expansion.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;

namespace EasyPhotoViewer;

internal sealed class MetadataInspectorPane : DockPanel
{
    /// <summary>
    /// Fields added per batch: a group of 130 tags shows 60, then 120, then all 130 after two
    /// clicks.
    /// </summary>
    private const int BatchSize = 60;
    private readonly TextBox search = new() { MinWidth = 75, Padding = new Thickness(4.0) };
    private readonly TextBlock status = new()
    {
        Margin = new Thickness(0.0, 5.0, 0.0, 0.0),
        TextWrapping = TextWrapping.Wrap
    };
    private readonly StackPanel groups = new() { Margin = new Thickness(10.0, 0.0, 10.0, 12.0) };
    private readonly ScrollViewer scroll;
    /// <summary>
    /// Null while no photo is loaded; Render then does nothing and search stays disabled.
    /// </summary>
    private MetadataReport? report;

    /// <summary>
    /// This setter sets the inherited TextElement font size on the pane, so child text that has no
    /// size of its own picks it up.
    /// </summary>
    public double FontSize
    {
        set => TextElement.SetFontSize(this, value);
    }

    public MetadataInspectorPane()
    {
        search.Name = "MetadataSearch";
        AutomationProperties.SetName(search, "Search all metadata");

        var header = new StackPanel { Margin = new Thickness(10, 9, 10, 8) };
        header.Children.Add(new TextBlock { Text = "Search tags and values", Margin = new Thickness(0, 0, 0, 3) });
        var searchRow = new DockPanel();
        var clear = new Button { Content = "Clear", Margin = new Thickness(5, 0, 0, 0) };
        clear.Click += (_, _) =>
        {
            search.Clear();
            search.Focus();
        };
        DockPanel.SetDock(clear, Dock.Right);
        searchRow.Children.Add(clear);
        searchRow.Children.Add(search);
        header.Children.Add(searchRow);
        header.Children.Add(status);
        DockPanel.SetDock(header, Dock.Top);
        Children.Add(header);

        scroll = new ScrollViewer
        {
            Content = groups,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        Children.Add(scroll);
        search.TextChanged += (_, _) =>
        {
            // Typing while no report is loaded changes nothing.
            if (report != null) Render();
        };

        Reset("Open a photo to inspect its metadata.");
    }

    public void Reset(string message)
    {
        // The search text is kept, so a filter typed for one photo is applied again when the next
        // report is set.
        report = null;
        search.IsEnabled = false;
        groups.Children.Clear();
        status.Text = message;
    }

    public void SetReport(MetadataReport loaded)
    {
        report = loaded;
        search.IsEnabled = true;
        Render();
    }

    private void Render()
    {
        if (report == null) return;
        groups.Children.Clear();
        // A null separator splits on whitespace: "  gps   lat " gives ["gps", "lat"], while blank
        // text gives no terms and every tag is shown.
        var terms = search.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var searching = terms.Length > 0;
        var tags = searching ? report.Tags.Where(tag => tag.Matches(terms)).ToArray() : report.Tags.ToArray();
        // A single match while searching reads "1 matching field"; 1234 tags without a search read
        // "1,234 fields".
        status.Text = tags.Length == 0 ? "No matching metadata." : $"{tags.Length:N0} {(searching ? "matching " : "")}{(tags.Length == 1 ? "field" : "fields")}";
        status.Text += report.IsPartial
            ? " · Some metadata could not be read or exceeded the display limit."
            : " · Shows tags EPV can read; some proprietary tags may not appear.";
        // GroupBy keeps the order in which each group key first appears in the tags.
        foreach (var group in tags.GroupBy(tag => tag.Group))
        {
            var section = new Expander
            {
                Header = new TextBlock
                {
                    Text = $"{MetadataInspector.GroupName(group.Key)} ({group.Count():N0})",
                    FontWeight = FontWeights.SemiBold,
                    TextWrapping = TextWrapping.Wrap
                },
                Margin = new Thickness(0, 0, 0, 6),
                HorizontalContentAlignment = HorizontalAlignment.Stretch
            };
            // Expanded bubbles up from nested field expanders, so the source check reacts only to
            // this section's own expansion, and the null check builds its content just once.
            section.Expanded += (sender, e) =>
            {
                if (e.OriginalSource == sender && section.Content == null)
                    section.Content = CreateGroup(group.ToArray());
            };
            groups.Children.Add(section);
            // This is set after the handler is attached, so during a search every group opens and
            // fills at once; without a search, groups stay collapsed and build nothing.
            section.IsExpanded = searching;
        }
        // The list was replaced, so the view returns to the top.
        scroll.ScrollToHome();
    }

    private StackPanel CreateGroup(PhotoTag[] tags)
    {
        var panel = new StackPanel { Margin = new Thickness(13, 3, 0, 4) };
        var next = 0;
        var more = new Button { HorizontalAlignment = HorizontalAlignment.Left };
        // Fill removes the button, appends up to BatchSize fields starting at next and puts the
        // button back at the end only while tags remain; next lives in the closure across clicks.
        void Fill()
        {
            panel.Children.Remove(more);
            for (var end = Math.Min(next + BatchSize, tags.Length); next < end; next++)
                panel.Children.Add(CreateField(tags[next]));
            if (next < tags.Length)
            {
                // After the first fill of 130 tags this reads "Show more (70 remaining)…".
                more.Content = $"Show more ({tags.Length - next:N0} remaining)…";
                panel.Children.Add(more);
            }
        }
        more.Click += (_, _) => Fill();
        Fill();
        return panel;
    }

    private Expander CreateField(PhotoTag tag)
    {
        var newline = tag.Value.IndexOfAny(['\r', '\n']);
        // The preview is the first line of the value, capped at 125 characters: "abc\ndef" gives
        // "abc…" because 3 is less than 7.
        var previewLength = Math.Min(newline < 0 ? tag.Value.Length : newline, 125);
        // A high surrogate as the last kept character would split a pair, so the preview is cut
        // one character earlier.
        if (previewLength > 0 && char.IsHighSurrogate(tag.Value[previewLength - 1])) previewLength--;
        var preview = tag.Summary ?? (tag.Value.Length == 0 ? "(empty value)" : tag.Value[..previewLength] + (previewLength < tag.Value.Length ? "…" : ""));
        var heading = new StackPanel();
        heading.Children.Add(new TextBlock { Text = tag.Label, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        heading.Children.Add(new TextBlock { Text = preview, TextWrapping = TextWrapping.Wrap });
        var field = new Expander
        {
            Header = heading,
            Margin = new Thickness(0, 2, 0, 5),
            HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        field.Expanded += (sender, e) =>
        {
            // The same lazy pattern as the groups: details are built on the field's first own
            // expansion.
            if (e.OriginalSource == sender && field.Content == null)
                field.Content = CreateDetails(tag);
        };
        return field;
    }

    private StackPanel CreateDetails(PhotoTag tag)
    {
        var details = new StackPanel { Margin = new Thickness(16, 4, 0, 4) };
        details.Children.Add(new TextBlock { Text = "Tag: " + tag.Tag, TextWrapping = TextWrapping.Wrap });
        details.Children.Add(new TextBlock { Text = "Source: " + tag.Source, TextWrapping = TextWrapping.Wrap });
        var box = new TextBox
        {
            Name = "MetadataTagValue",
            Text = tag.Value,
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 250,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 4, 0, 4),
            Padding = new Thickness(4)
        };
        AutomationProperties.SetName(box, "Value of " + tag.Label);
        details.Children.Add(box);
        // When a Summary is set, the label says the bytes shown are what gets copied; an empty
        // value disables copying.
        var copy = new Button
        {
            Content = tag.Summary == null ? "Copy value" : "Copy shown bytes",
            HorizontalAlignment = HorizontalAlignment.Left,
            IsEnabled = tag.Value.Length > 0
        };
        copy.Click += (_, _) =>
        {
            try
            {
                Clipboard.SetText(tag.Value);
                copy.Content = "Copied";
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                copy.Content = "Clipboard busy — try again";
            }
        };
        details.Children.Add(copy);
        return details;
    }
}
