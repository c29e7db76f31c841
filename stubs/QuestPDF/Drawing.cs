// Stand-in for QuestPDF (not served here): font registration. Registered TrueType files are served
// to PdfSharpCore by family name; every other family goes to PdfSharpCore's own system-font resolver.
using PdfSharpCore.Fonts;
using SixLabors.Fonts;

namespace QuestPDF.Drawing
{
    public static class FontManager
    {
        /// <summary>
        /// Each face is keyed only by family, bold and italic, so files that differ in weight
        /// alone, such as a semibold and a bold one, fall onto the same key and the later one wins,
        /// unlike QuestPDF, which keeps each registered weight apart.
        /// </summary>
        public static void RegisterFont(Stream stream)
        {
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            var bytes = ms.ToArray();
            new FontCollection().Add(new MemoryStream(bytes), out FontDescription d);
            var style = d.Style;
            RegisteredFontResolver.Add(d.FontFamilyInvariantCulture,
                style is FontStyle.Bold or FontStyle.BoldItalic, style is FontStyle.Italic or FontStyle.BoldItalic, bytes);
        }
    }

    internal sealed class RegisteredFontResolver : IFontResolver
    {
        private static readonly Dictionary<string, byte[]> Faces = new(StringComparer.OrdinalIgnoreCase);
        private readonly PdfSharpCore.Utils.FontResolver _system = new();

        public string DefaultFontName => _system.DefaultFontName;

        internal static void Add(string family, bool bold, bool italic, byte[] bytes) =>
            Faces[Key(family, bold, italic)] = bytes;

        private static string Key(string family, bool bold, bool italic) =>
            $"{family}|{(bold ? "b" : "")}{(italic ? "i" : "")}";

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            if (Faces.ContainsKey(Key(familyName, isBold, isItalic))) return new FontResolverInfo(Key(familyName, isBold, isItalic));
            // A registered regular face stands for a missing bold one, drawn with simulated bold.
            if (Faces.ContainsKey(Key(familyName, false, false)))
                return new FontResolverInfo(Key(familyName, false, false), isBold, isItalic);
            return _system.ResolveTypeface(familyName, isBold, isItalic);
        }

        public byte[] GetFont(string faceName) =>
            Faces.TryGetValue(faceName, out var bytes) ? bytes : _system.GetFont(faceName);

        private static bool _installed;

        internal static void Install()
        {
            if (_installed) return;
            _installed = true;
            GlobalFontSettings.FontResolver = new RegisteredFontResolver();
        }
    }
}
