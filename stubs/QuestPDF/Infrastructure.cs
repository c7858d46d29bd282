// Stand-in for QuestPDF written for this project: lays content out through PDFsharp.
// This file: the settings class and the types of QuestPDF.Infrastructure that the callers use.
using System.Globalization;

namespace QuestPDF
{
    using QuestPDF.Infrastructure;

    public static class Settings
    {
        /// <summary>The licence the caller declares. The stand-in only records it.</summary>
        public static LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType
    {
        Community
    }

    /// <summary>A slot in the layout that takes one piece of content (see QuestPDF.Fluent).</summary>
    public interface IContainer
    {
    }

    /// <summary>The document being composed; pages are added to it with Page(...).</summary>
    public interface IDocumentContainer
    {
    }

    /// <summary>An ARGB colour, written as "#RRGGBB" or "#AARRGGBB".</summary>
    public readonly struct Color
    {
        internal readonly uint Argb;

        private Color(uint argb) => Argb = argb;

        public static Color FromHex(string hex)
        {
            var digits = hex.TrimStart('#');
            if (digits.Length == 6)
                digits = "FF" + digits;
            if (digits.Length != 8 || !uint.TryParse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var argb))
                throw new ArgumentException($"'{hex}' is not a colour of the form #RRGGBB or #AARRGGBB.", nameof(hex));
            return new Color(argb);
        }

        public static implicit operator Color(string hex) => FromHex(hex);
    }

    /// <summary>
    /// Text settings; each method returns a changed copy. Unset values come from the page's
    /// default style, then from 12-point black text.
    /// </summary>
    public sealed class TextStyle
    {
        internal float? Size;
        internal Color? Paint;
        internal string? Family;
        internal bool? IsBold;
        internal bool? IsItalic;
        internal bool? IsUnderline;

        public static TextStyle Default { get; } = new();

        public TextStyle FontSize(float value) => With(s => s.Size = value);
        public TextStyle FontColor(Color value) => With(s => s.Paint = value);
        public TextStyle FontFamily(string value) => With(s => s.Family = value);
        public TextStyle Bold() => With(s => s.IsBold = true);
        // DejaVu Sans has no semi-bold face in fonts-dejavu-core, so semi-bold prints bold.
        public TextStyle SemiBold() => Bold();
        public TextStyle Italic() => With(s => s.IsItalic = true);
        public TextStyle Underline() => With(s => s.IsUnderline = true);

        /// <summary>This style's set values, with the rest taken from <paramref name="under"/>.</summary>
        internal TextStyle Over(TextStyle under) => new()
        {
            Size = Size ?? under.Size,
            Paint = Paint ?? under.Paint,
            Family = Family ?? under.Family,
            IsBold = IsBold ?? under.IsBold,
            IsItalic = IsItalic ?? under.IsItalic,
            IsUnderline = IsUnderline ?? under.IsUnderline
        };

        private TextStyle With(Action<TextStyle> change)
        {
            var copy = (TextStyle)MemberwiseClone();
            change(copy);
            return copy;
        }
    }
}
