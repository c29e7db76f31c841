/*
 * Holds one row of the player search as a bindable view model, copied from a Player or a search
 * result, with an optional FIDE record suggested for linking. Identity and DWZ data are fixed at
 * construction. The FIDE fields, source and suggestion can change once ConfirmFideLink merges the
 * suggestion into the row. Their setters raise PropertyChanged for the property and for each
 * computed property derived from it. ToPlayer returns the row's current state, including any
 * confirmed link.
 */
using System;
using System.Collections.Generic;
using Pribeno.Core.Models;
using Pribeno.Core.Services;

namespace Pribeno.WPF.Views;

/// Lesemodell fuer eine Zeile der Spielersuche.
public class PlayerDbRow : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// These get-only values are set only in the constructor, so they never change after
    /// construction.
    /// </summary>
    public int PlayerId { get; }
    public string FirstName { get; }
    public string LastName { get; }
    public string FullName { get; }
    public int? DwzRating { get; }
    public string? Club { get; }
    public string? DwzId { get; }

    // Koennen sich durch eine bestaetigte FIDE-Verknuepfung aendern.
    private string? _title;
    public string? Title { get => _title; private set { _title = value; Raise(nameof(Title)); } }
    private int? _fideRating;
    /// <summary>
    /// RatingSummary is recomputed from FideRating, so its change is raised here too.
    /// </summary>
    public int? FideRating { get => _fideRating; private set { _fideRating = value; Raise(nameof(FideRating)); Raise(nameof(RatingSummary)); } }
    private string? _fideId;
    public string? FideId { get => _fideId; private set { _fideId = value; Raise(nameof(FideId)); Raise(nameof(HasFideProfile)); Raise(nameof(FideProfileUrl)); } }
    private int? _birthYear;
    public int? BirthYear { get => _birthYear; private set { _birthYear = value; Raise(nameof(BirthYear)); } }
    private string? _federationCode;
    public string? FederationCode { get => _federationCode; private set { _federationCode = value; Raise(nameof(FederationCode)); } }
    private PlayerSource _source;
    public PlayerSource Source
    {
        get => _source;
        private set { _source = value; Raise(nameof(Source)); Raise(nameof(SourceLabel)); }
    }
    /// <summary>
    /// Any source other than Fide or Both, including values outside the enum, shows as "DSB".
    /// </summary>
    public string SourceLabel => _source switch { PlayerSource.Fide => "FIDE", PlayerSource.Both => "DSB+FIDE", _ => "DSB" };

    /// Vorgeschlagener FIDE-Datensatz zur Verknuepfung.
    public Player? FideSuggestionPlayer { get; private set; }
    public bool HasFideSuggestion => FideSuggestionPlayer != null;
    /// Text fuer die Zeile des Verknuepfungsvorschlags.
    public string? FideSuggestion
    {
        get
        {
            var s = FideSuggestionPlayer;
            // Title, federation and rating are each appended only when present. For example,
            // FideId 123, an empty title, federation GER and rating 0 give "↔ FIDE 123 GER".
            return s == null ? null
                : $"↔ FIDE {s.FideId}{(string.IsNullOrWhiteSpace(s.Title) ? "" : " " + s.Title)}{(string.IsNullOrWhiteSpace(s.FederationCode) ? "" : " " + s.FederationCode)}{(s.FideRating is > 0 ? $" {s.FideRating}" : "")}";
        }
    }

    private bool _isSelected;
    /// <summary>
    /// The event is raised only on an actual change, so repeated assignments of the same value stay
    /// silent.
    /// </summary>
    public bool IsSelected { get => _isSelected; set { if (_isSelected != value) { _isSelected = value; Raise(nameof(IsSelected)); } } }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    private void Raise(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));

    public bool HasProfile => DwzId != null;
    public Uri? ProfileUrl => DwzId != null ? new Uri($"https://www.schachbund.de/spieler/{DwzId}.html") : null;

    /// <summary>
    /// True only if the trimmed FideId parses as an unsigned 64-bit number. Null, blank or
    /// non-numeric ids give false, while " 42 " gives true.
    /// </summary>
    public bool HasFideProfile =>
        ulong.TryParse(FideId?.Trim(), out _);

    /// <summary>
    /// The null-forgiving operator holds because HasFideProfile is false when FideId is null.
    /// </summary>
    public Uri? FideProfileUrl => HasFideProfile
        ? new Uri($"https://ratings.fide.com/profile/{FideId!.Trim()}")
        : null;

    /// "DWZ 1290 · ELO 1532" (0/null = keine Angabe).
    public string? RatingSummary
    {
        get
        {
            var parts = new List<string>(2);
            if (DwzRating is > 0) parts.Add($"DWZ {DwzRating}");
            if (FideRating is > 0) parts.Add($"ELO {FideRating}");
            // Returns an empty string when neither rating is positive. DWZ 1290 with FIDE 0 gives
            // "DWZ 1290".
            return string.Join(" · ", parts);
        }
    }

    public string? DetailSummary
    {
        get
        {
            var parts = new List<string>(3);
            if (!string.IsNullOrWhiteSpace(Club)) parts.Add(Club!);
            // The source label is always added, so this summary is never empty.
            parts.Add(SourceLabel);
            if (BirthYear is > 0) parts.Add($"Jg. {BirthYear}");
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// A plain Player is treated as a DSB row with no suggestion.
    /// </summary>
    public PlayerDbRow(Player p) : this(p, PlayerSource.Dsb, null) { }
    public PlayerDbRow(PlayerSearchRow row) : this(row.Player, row.Source, row.FideSuggestion) { }
    private PlayerDbRow(Player p, PlayerSource source, Player? suggestion)
    {
        PlayerId = p.Id;
        FirstName = p.FirstName;
        LastName = p.LastName;
        FullName = p.FullName;
        DwzRating = p.DwzRating;
        Club = p.Club;
        DwzId = p.DwzId;
        // Backing fields are assigned directly, so construction raises no PropertyChanged events.
        _title = p.Title;
        _fideRating = p.FideRating;
        _fideId = p.FideId;
        _birthYear = p.BirthYear;
        _federationCode = p.FederationCode;
        _source = source;
        FideSuggestionPlayer = suggestion;
    }

    /// Aktueller Stand als <see cref="Player"/> - spiegelt ggf. schon die Verknuepfung.
    public Player ToPlayer() => new()
    {
        Id = PlayerId,
        FirstName = FirstName,
        LastName = LastName,
        Title = Title,
        DwzRating = DwzRating,
        FideRating = FideRating,
        Club = Club,
        BirthYear = BirthYear,
        DwzId = DwzId,
        FideId = FideId,
        FederationCode = FederationCode
    };

    /// Uebernimmt den Vorschlag in die Anzeige.
    public void ConfirmFideLink()
    {
        // Without a suggestion the call does nothing.
        if (FideSuggestionPlayer == null) return;
        // The merge uses the row's current state, so any earlier confirmed values are taken into
        // account.
        var merged = PlayerSearchMerger.MergeBoth(ToPlayer(), FideSuggestionPlayer);
        FideId = merged.FideId;
        FideRating = merged.FideRating;
        Title = merged.Title;
        FederationCode = merged.FederationCode;
        // Birth year is filled from the merge only when it is missing or not positive.
        if (BirthYear is null or <= 0) BirthYear = merged.BirthYear;
        // The suggestion is cleared before its dependent properties are raised, so bindings read
        // false and null.
        FideSuggestionPlayer = null;
        Raise(nameof(HasFideSuggestion));
        Raise(nameof(FideSuggestion));
        Source = PlayerSource.Both;
    }
}
