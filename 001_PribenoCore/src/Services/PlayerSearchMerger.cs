using System.Globalization;
using System.Text;
using Pribeno.Core.Models;

namespace Pribeno.Core.Services;

/// <summary>A player found by a search, with its source and, for a DSB row, the FIDE player it may be linked to.</summary>
public sealed record PlayerSearchRow(Player Player, PlayerSource Source, Player? FideSuggestion);

/// <summary>Name folding for player searches and merging of a DSB row with its FIDE match.</summary>
public static class PlayerSearchMerger
{
    /// <summary>
    /// Lower-cases, writes umlauts and ß out as letter pairs, drops other accents and keeps letters,
    /// digits and single spaces: "Müller-Lüdenscheidt" gives "muellerluedenscheidt".
    /// </summary>
    public static string AsciiFold(string? text)
    {
        var expanded = (text ?? "").ToLowerInvariant()
            .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss")
            .Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(expanded.Length);
        foreach (var c in expanded)
        {
            if (char.IsLetterOrDigit(c) && c < 128) sb.Append(c);
            else if (char.IsWhiteSpace(c) && sb.Length > 0 && sb[^1] != ' ') sb.Append(' ');
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>Folded form without spaces, for comparing first names: "Jan Erik" gives "janerik".</summary>
    public static string Norm(string? text) => AsciiFold(text).Replace(" ", "");

    /// <summary>
    /// The DSB player with the FIDE player's ID, rating, title and federation; title, federation
    /// and birth year fall back to the DSB values where the FIDE player has none.
    /// </summary>
    public static Player MergeBoth(Player dsb, Player fide) => new()
    {
        Id = dsb.Id,
        FirstName = dsb.FirstName,
        LastName = dsb.LastName,
        DwzRating = dsb.DwzRating,
        DwzIndex = dsb.DwzIndex,
        DwzId = dsb.DwzId,
        Club = dsb.Club,
        Vkz = dsb.Vkz,
        MemberNo = dsb.MemberNo,
        Gender = dsb.Gender ?? fide.Gender,
        FideId = fide.FideId,
        FideRating = fide.FideRating,
        Title = fide.Title ?? dsb.Title,
        FederationCode = fide.FederationCode ?? dsb.FederationCode,
        BirthYear = dsb.BirthYear is > 0 ? dsb.BirthYear : fide.BirthYear
    };
}
