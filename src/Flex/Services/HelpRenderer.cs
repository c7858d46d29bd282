using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Markdig;

namespace Flex.Services;

/// <summary>
/// Turns the repository's user documentation Markdown into HTML served by the help
/// area. The documents stay the single source of truth: they have to read well as
/// plain Markdown as well.
/// </summary>
public sealed class HelpRenderer
{
    /// <summary>
    /// Headings carry stable link ids so the generated table of contents and the
    /// anchors inside the manual resolve deterministically.
    /// </summary>
    private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder()
        .UseAdvancedExtensions()
        .UseAutoIdentifiers()
        .Build();

    /// <summary>
    /// Level-two and level-three headings together with their generated ids and inner markup.
    /// </summary>
    private static readonly Regex HeadingRx = new(
        "<h(?<level>[23])[^>]*\\sid=\"(?<id>[^\"]+)\"[^>]*>(?<title>.*?)</h\\k<level>>",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.Singleline);

    public sealed record PageInfo(string File, string Title);

    /// <summary>
    /// Routable documents. The slug doubles as the URL path segment, the cache key
    /// and the page of each section. Markdown file names contain capitals and underscores
    /// that are awkward in URLs.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, PageInfo> Pages =
        new Dictionary<string, PageInfo>
        {
            ["getting-started"] = new("GETTING_STARTED.md", "Getting started"),
            ["manual"] = new("USER_MANUAL.md", "User manual"),
        };

    private readonly IWebHostEnvironment _environment;
    private readonly object _lock = new();

    /// <summary>Keyed by slug; the write time invalidates after a document is edited in place.</summary>
    private readonly Dictionary<string, (DateTime WrittenAt, Document Document)> _cache = new();

    public HelpRenderer(IWebHostEnvironment environment)
    {
        _environment = environment;
    }

    /// <summary>Null when the slug is unknown or the file is missing at the content root.</summary>
    public Document? Get(string page)
    {
        // Only files listed in Pages are ever resolved, so the requested slug never becomes part
        // of a file path.
        if (!Pages.TryGetValue(page, out PageInfo? info))
        {
            return null;
        }
        var path = Resolve(info.File);
        if (path is null)
        {
            return null;
        }
        // The write time is read before the content. An edit landing between the two is cached
        // under the older time and rebuilt on the next request.
        var writtenAt = File.GetLastWriteTimeUtc(path);
        lock (_lock)
        {
            // A cached document is reused only while the file's write time is unchanged. Building
            // inside the lock means concurrent first requests parse a file once, at the cost of
            // every page waiting on that build.
            if (_cache.TryGetValue(page, out var cached) && cached.WrittenAt == writtenAt)
            {
                return cached.Document;
            }
            var document = Build(page, info.Title, File.ReadAllText(path));
            _cache[page] = (writtenAt, document);
            return document;
        }
    }

    /// <summary>
    /// Every section of every routable document, across all of them, for search. Built
    /// through <see cref="Get"/> so the files are parsed at most once per edit. Missing
    /// documents are skipped.
    /// </summary>
    public IReadOnlyList<Section> Index()
        => Pages.Keys.Select(Get).Where(d => d is not null)
            .SelectMany(d => d!.Sections).ToList();

    /// <summary>Static so a document can be built without an environment.</summary>
    public static Document Build(string page, string title, string markdown)
    {
        var html = Markdown.ToHtml(markdown, Pipeline);
        // The contents list and the sections both come from the rendered HTML, so their ids are
        // exactly the ones Markdig put on the headings.
        return new Document(page, title, html, BuildToc(html), BuildSections(page, html));
    }

    /// <summary>
    /// Content root first, then the working directory.
    /// </summary>
    private string? Resolve(string file)
    {
        // The first root holding the file wins, so a copy under the content root shadows one in
        // the working directory.
        foreach (var root in new[] { _environment.ContentRootPath, Directory.GetCurrentDirectory() })
        {
            var candidate = Path.Combine(root, file);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }
        return null;
    }

    public sealed record TocEntry(int Level, string Id, string Title);

    public sealed record Section(
        string Page,
        string Id,
        string Title,
        int Level,
        string Text);

    public sealed record Document(
        string Page,
        string Title,
        string Html,
        IReadOnlyList<TocEntry> Toc,
        IReadOnlyList<Section> Sections);

    /// <summary>
    /// Headings with their plain-text titles and stable ids, in document order. Given the
    /// raw HTML (not Markdown) so the captured text is exactly what will be linked.
    /// </summary>
    public static List<TocEntry> BuildToc(string html)
    {
        var entries = new List<TocEntry>();
        foreach (Match match in HeadingRx.Matches(html))
        {
            var title = PlainText(match.Groups["title"].Value);
            // Headings whose markup strips to nothing, such as an image alone, are dropped.
            // BuildSections skips the same ones, so the contents list and the search sections stay
            // in step.
            if (title.Length > 0)
            {
                entries.Add(new TocEntry(
                    int.Parse(match.Groups["level"].Value),
                    match.Groups["id"].Value,
                    title));
            }
        }
        return entries;
    }

    /// <summary>
    /// One entry per heading. The body is whatever sits between this heading's
    /// closing tag and the next matched heading, stripped of markup, so a matched
    /// section can jump to the heading itself.
    /// </summary>
    private static List<Section> BuildSections(string page, string html)
    {
        var sections = new List<Section>();
        var matches = HeadingRx.Matches(html);
        for (var i = 0; i < matches.Count; i++)
        {
            var match = matches[i];
            var title = PlainText(match.Groups["title"].Value);
            if (title.Length == 0)
            {
                continue;
            }
            var bodyStart = match.Index + match.Length;
            // A body runs to the next level-two or level-three heading, so deeper headings and
            // their text fold into the section above. The last section runs to the end of the
            // page.
            var bodyEnd = i + 1 < matches.Count ? matches[i + 1].Index : html.Length;
            var text = PlainText(html.Substring(bodyStart, bodyEnd - bodyStart));
            // Only the search text is cut. The page keeps its full HTML.
            if (text.Length > 1500)
            {
                text = text[..1500];
            }
            sections.Add(new Section(
                page,
                match.Groups["id"].Value,
                title,
                int.Parse(match.Groups["level"].Value),
                text));
        }
        return sections;
    }

    private static string PlainText(string html)
    {
        // Tags become a space rather than nothing, so words in adjacent elements don't merge:
        // "<p>a</p><p>b</p>" ends as "a b".
        var withoutTags = Regex.Replace(html, "<.*?>", " ");
        // Decoding comes after the tags are stripped, so an escaped "&lt;" in the text is never
        // mistaken for a tag.
        var decoded = WebUtility.HtmlDecode(withoutTags);
        return Regex.Replace(decoded, "\\s+", " ").Trim();
    }
}
