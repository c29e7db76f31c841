/*
 * Carries one imported player: both names are required, and each other field is optional and null
 * by default.
 */
using ClosedXML.Excel;

namespace Pribeno.WPF.Services;

/// <summary>
/// Record type, so equality compares all ten fields by value.
/// </summary>
public record ImportedPlayer(
    string LastName, 
    string FirstName, 
    int? DwzRating = null, 
    int? FideRating = null, 
    string? FideId = null,
    string? DwzId = null,
    string? Club = null,
    int? BirthYear = null,
    string? Title = null,
    string? FederationCode = null);
