// Stand-in for QuestPDF written for this project: lays content out through PDFsharp.
// This file: the font resolver PDFsharp needs on Linux. Every family the callers name (such as
// "Roboto") prints in DejaVu Sans, read at run time from the standard system path where Debian's
// fonts-dejavu-core package puts it (/usr/share/fonts/truetype/dejavu). Italics are slanted by
// PDFsharp; bold uses DejaVuSans-Bold.ttf.
using PdfSharp.Fonts;

namespace QuestPDF.Elements;

internal sealed class SystemFonts : IFontResolver
{
    private const string Regular = "DejaVuSans.ttf";
    private const string Bold = "DejaVuSans-Bold.ttf";
    private static readonly string[] Folders = ["/usr/share/fonts/truetype/dejavu", "/usr/share/fonts/dejavu", "/usr/local/share/fonts"];
    private static readonly SystemFonts Instance = new();
    private static readonly Lock Gate = new();

    /// <summary>Registers the resolver with PDFsharp once, before the first font is used.</summary>
    public static void Install()
    {
        lock (Gate)
        {
            if (GlobalFontSettings.FontResolver is null)
                GlobalFontSettings.FontResolver = Instance;
        }
    }

    public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic)
    {
        var boldFace = bold && Find(Bold) is not null;
        return new FontResolverInfo(boldFace ? Bold : Regular, bold && !boldFace, italic);
    }

    public byte[] GetFont(string faceName) =>
        File.ReadAllBytes(Find(faceName) ?? throw new FileNotFoundException(
            $"Font {faceName} not found in {string.Join(", ", Folders)}; install Debian's fonts-dejavu-core."));

    private static string? Find(string file) =>
        Folders.Select(folder => Path.Combine(folder, file)).FirstOrDefault(File.Exists);
}
