// Stand-in for QuestPDF written for this project: lays content out through PDFsharp.
// This file: page sizes and the named colours that the callers use (Material palette values).
using QuestPDF.Infrastructure;

namespace QuestPDF.Helpers;

/// <summary>A page size in points (1/72 inch).</summary>
public sealed class PageSize
{
    internal readonly float Width;
    internal readonly float Height;

    internal PageSize(float width, float height)
    {
        Width = width;
        Height = height;
    }
}

public static class PageSizes
{
    public static PageSize A4 { get; } = new(595.28f, 841.89f);
    public static PageSize Letter { get; } = new(612f, 792f);
}

public static class Colors
{
    public static readonly Color Black = "#000000";
    public static readonly Color White = "#FFFFFF";

    public static class Grey
    {
        public static readonly Color Lighten4 = "#F5F5F5";
        public static readonly Color Lighten3 = "#EEEEEE";
        public static readonly Color Lighten2 = "#E0E0E0";
        public static readonly Color Medium = "#9E9E9E";
        public static readonly Color Darken2 = "#616161";
    }

    public static class Blue
    {
        public static readonly Color Lighten5 = "#E3F2FD";
        public static readonly Color Medium = "#2196F3";
    }

    public static class Red
    {
        public static readonly Color Darken2 = "#D32F2F";
    }

    public static class Yellow
    {
        public static readonly Color Lighten4 = "#FFF9C4";
    }

    public static class Green
    {
        public static readonly Color Medium = "#4CAF50";
    }
}
