// Stand-in for QuestPDF (not served here): settings, licence flag, units, text styles and the
// container interfaces that Pribeno's PDF exports call.
namespace QuestPDF
{
    public static class Settings
    {
        /// <summary>Recorded only; the replacement draws the same output for every value.</summary>
        public static Infrastructure.LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community, Professional, Enterprise }

    public enum Unit { Point, Millimetre, Centimetre, Inch }

    public interface IContainer { }

    public interface IDocumentContainer { }

    /// <summary>Immutable text style; unset values are taken from the enclosing default style.</summary>
    public sealed record TextStyle
    {
        internal float? Size { get; init; }
        internal bool? IsBold { get; init; }
        internal string? Color { get; init; }
        internal string? Family { get; init; }

        public static TextStyle Default { get; } = new();

        internal TextStyle Over(TextStyle parent) => new()
        {
            Size = Size ?? parent.Size,
            IsBold = IsBold ?? parent.IsBold,
            Color = Color ?? parent.Color,
            Family = Family ?? parent.Family,
        };
    }

    internal static class Units
    {
        public static float ToPoints(float value, Unit unit) => unit switch
        {
            Unit.Millimetre => value * 72f / 25.4f,
            Unit.Centimetre => value * 72f / 2.54f,
            Unit.Inch => value * 72f,
            _ => value,
        };
    }
}

namespace QuestPDF.Helpers
{
    public sealed record PageSize(float Width, float Height);

    public static class PageSizes
    {
        public static PageSize A4 { get; } = new(595.28f, 841.89f);
    }
}
