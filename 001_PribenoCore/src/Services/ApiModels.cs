namespace Pribeno.Core.Services;

// Record für Vereinsinformationen
public record ClubResult(string Zps, string Name);

/// Eintrag aus der FIDE-Ratingliste
public sealed record FideRatingEntry(long FideId, string Name, string Federation, string Sex, string Title, int? Rating, int? RapidRating, int? BlitzRating, int? BirthYear, string Flag);
