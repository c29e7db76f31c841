/*
 * Wraps a Player record as a list row for a WPF view, copying its values once in the constructor.
 * Most values are fixed after that. Title, FIDE rating, FIDE id, birth year and federation code
 * sit in backing fields with private setters that raise change notifications, including for the
 * summaries and profile links derived from them. IsSelected is the only state a caller can change.
 * ToPlayer builds a new Player from the row's current values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Pribeno.Core.Models;

namespace Pribeno.WPF.Views;

/// <summary>
/// Anzeige-Zeile der Datenbankliste für einen <see cref="Player"/>.
/// Das Adapter-Objekt hält zudem den Auswahl-Zustand (Checkboxen).
/// </summary>
public class PlayerDbRow : INotifyPropertyChanged
{
    /// <summary>
    /// The constructor writes these backing fields directly, so building a row raises no
    /// notifications.
    /// </summary>
    private string? _title;
    private int? _fideRating;
    private string? _fideId;
    private int? _birthYear;
    private string? _federationCode;
    private bool _isSelected;

    public int PlayerId { get; }
    public string FirstName { get; }
    public string LastName { get; }
    public string FullName { get; }
    public int? DwzRating { get; }
    public string? Club { get; }
    public string? DwzId { get; }
    public string? Vkz { get; }
    public string? MemberNo { get; }
    public string? Gender { get; }

    /// <summary>DWZ-Index des Spielers.</summary>
    public int? DwzIndex { get; }

    public string? Title { get => _title; private set { _title = value; Raise(nameof(Title)); } }
    /// <summary>
    /// RatingSummary reads FideRating, so its name is raised here as well; any new property
    /// computed from a field needs the same.
    /// </summary>
    public int? FideRating { get => _fideRating; private set { _fideRating = value; Raise(nameof(FideRating)); Raise(nameof(RatingSummary)); } }
    /// <summary>
    /// HasFideProfile and FideProfileUrl are both computed from FideId, so both are raised when it
    /// changes.
    /// </summary>
    public string? FideId { get => _fideId; private set { _fideId = value; Raise(nameof(FideId)); Raise(nameof(HasFideProfile)); Raise(nameof(FideProfileUrl)); } }
    public int? BirthYear { get => _birthYear; private set { _birthYear = value; Raise(nameof(BirthYear)); } }
    public string? FederationCode { get => _federationCode; private set { _federationCode = value; Raise(nameof(FederationCode)); } }

    /// <summary>Checkbox-Zustand in der Datenbank-Liste („Markieren").</summary>
    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Setting the same value again raises nothing.
            if (_isSelected == value) return;
            _isSelected = value;
            Raise(nameof(IsSelected));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// With no subscriber attached, nothing is raised.
    /// </summary>
    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    // ---- weitere abgeleitete Daten ----------------------------------------
    public bool HasProfile => DwzId is not null;
    /// <summary>
    /// Any non-null DwzId produces a link; the id goes into the URL untrimmed and unchecked.
    /// </summary>
    public Uri? ProfileUrl => DwzId is null ? null : new Uri($"https://www.schachbund.de/spieler/{DwzId}.html");

    /// <summary>
    /// A FIDE profile exists only when the trimmed id parses as an unsigned 64-bit integer: " 12345
    /// " passes, while "12a" or null fails.
    /// </summary>
    public bool HasFideProfile => ulong.TryParse(FideId?.Trim(), out _);
    /// <summary>
    /// FideId cannot be null here, because HasFideProfile has already parsed it.
    /// </summary>
    public Uri? FideProfileUrl => HasFideProfile ? new Uri("https://ratings.fide.com/profile/" + FideId!.Trim()) : null;

    /// <summary>Kompakte DWZ-/ELO-Zusammenfassung.</summary>
    public string RatingSummary
    {
        get
        {
            var parts = new List<string>(2);
            // The pattern "is > 0" skips both null and non-positive ratings. DWZ 1850 with no ELO
            // gives "DWZ 1850", and two missing ratings give an empty string.
            if (DwzRating is > 0) parts.Add($"DWZ {DwzRating}");
            if (FideRating is > 0) parts.Add($"ELO {FideRating}");
            return string.Join(" · ", parts);
        }
    }

    /// <summary>Kurze Profilangabe aus Verein, Titel und Jahrgang.</summary>
    public string DetailSummary
    {
        get
        {
            var parts = new List<string>(3);
            // Blank club or title entries are left out. A birth year of 1990 alone gives "Jg.
            // 1990".
            if (!string.IsNullOrWhiteSpace(Club)) parts.Add(Club!);
            if (!string.IsNullOrWhiteSpace(Title)) parts.Add(Title!);
            if (BirthYear is > 0) parts.Add($"Jg. {BirthYear}");
            return string.Join(" · ", parts);
        }
    }

    public PlayerDbRow(Player p)
    {
        PlayerId = p.Id;
        FirstName = p.FirstName;
        LastName = p.LastName;
        FullName = p.FullName;
        DwzRating = p.DwzRating;
        Club = p.Club;
        DwzId = p.DwzId;
        Vkz = p.Vkz;
        MemberNo = p.MemberNo;
        Gender = p.Gender;
        DwzIndex = p.DwzIndex;
        _title = p.Title;
        _fideRating = p.FideRating;
        _fideId = p.FideId;
        _birthYear = p.BirthYear;
        _federationCode = p.FederationCode;
    }

    /// <summary>Wandelt die Anzeige-Zeile wieder in einen vollständigen Player.</summary>
    public Player ToPlayer()
        => new()
        {
            Id = PlayerId, FirstName = FirstName, LastName = LastName, Title = Title,
            DwzRating = DwzRating, FideRating = FideRating, Club = Club, BirthYear = BirthYear,
            DwzId = DwzId, FideId = FideId, FederationCode = FederationCode, Vkz = Vkz,
            MemberNo = MemberNo, Gender = Gender, DwzIndex = DwzIndex,
        };
}
