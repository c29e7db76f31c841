/*
 * Holds one player's name, ratings, club and membership data and status flags as settable
 * properties. FullName is the only derived value.
 */
namespace Pribeno.Core.Models;

/// <summary>
/// A chess player. Can play in multiple tournaments.
/// </summary>
public class Player
{
    public int Id { get; set; }
    public string FirstName { get; set; } = string.Empty;
    public string LastName { get; set; } = string.Empty;
    /// <summary>
    /// Trim drops the space left by an empty part, so an empty FirstName with LastName "Meier"
    /// gives "Meier", and two empty names give an empty string.
    /// </summary>
    public string FullName => $"{FirstName} {LastName}".Trim();

    // Ratings
    public int? DwzRating { get; set; }
    public int? DwzIndex { get; set; }
    public int? FideRating { get; set; }
    public string? FideId { get; set; }
    public string? DwzId { get; set; }

    // Club & membership
    public string? Club { get; set; }
    public string? Vkz { get; set; }
    public string? MemberNo { get; set; }
    public string? FederationCode { get; set; }

    // Biography
    public int? BirthYear { get; set; }
    public string? Gender { get; set; }
    public string? Title { get; set; }

    public bool IsWithdrawn { get; set; }
    public bool HasBye { get; set; }
    public int StartingRank { get; set; }
}
