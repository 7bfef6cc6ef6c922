/*
 * Immutable records for photo metadata tags, reports and display sections, plus a case-insensitive
 * term search over a tag's text fields.
 */
namespace EasyPhotoViewer;

public sealed record PhotoTag(
    TagGroup Group,
    string Label,
    string Tag,
    string Source,
    string Value,
    string? Summary = null)
{
    /// <summary>
    /// Every term must occur, ignoring case, in some field other than Summary, so an empty terms
    /// array matches any tag.
    /// </summary>
    public bool Matches(string[] terms)
    {
        var group = MetadataInspector.GroupName(Group);

        return terms.All(term =>
            Contains(Label, term) ||
            Contains(Tag, term) ||
            Contains(Source, term) ||
            Contains(group, term) ||
            Contains(Value, term));
    }

    internal static bool Contains(string text, string term)
        => text.Contains(term, StringComparison.OrdinalIgnoreCase);
}

public sealed record MetadataReport(IReadOnlyList<PhotoTag> Tags, bool IsPartial);

public sealed record MetadataSection(string Title, string Value, bool IsPlaceholder = false);
