/*
 * One row of the player import preview. It wraps an imported player plus the matching existing
 * player, if any, and exposes display strings for a grid. It also holds the user's choice to skip
 * or update a duplicate.
 */
using Pribeno.WPF.Localization;
using Pribeno.WPF.Services;
using Pribeno.Core.Models;
using System.ComponentModel;

namespace Pribeno.WPF.Views;

/// <summary>Vorschau-Zeile beim Spielerimport mit Status + Duplikat-Aktion.</summary>
public class ImportPreviewRow : INotifyPropertyChanged
{
    public ImportedPlayer Source        { get; init; } = null!;
    public Player?        ExistingPlayer { get; init; }

    /// <summary>
    /// A row counts as a duplicate exactly when an existing player was attached at creation.
    /// </summary>
    public bool IsDuplicate => ExistingPlayer != null;
    public string LastName       => Source.LastName;
    public string FirstName      => Source.FirstName;
    public string Club           => Source.Club;
    public string Title          => Source.Title;
    public string? BirthYear     => Source.BirthYear?.ToString();
    /// <summary>
    /// Empty for a missing rating and for zero or negative values; e.g. 1850 shows "1850" and 0
    /// shows "".
    /// </summary>
    public string DwzDisplay     => Source.DwzRating is > 0 ? Source.DwzRating.ToString()! : "";
    public string StatusLabel    => IsDuplicate ? LocalizationManager.T("IPW_Dup") : LocalizationManager.T("IPW_New");

    public static string[] DuplicateOptions => new[] {
        LocalizationManager.T("IPW_Skip"),
        LocalizationManager.T("IPW_Update")
    };

    private string _action;
    /// <summary>
    /// Stores the localized option text itself, and an unset value means skip. Only an actual
    /// change raises PropertyChanged.
    /// </summary>
    public string DuplicateAction
    {
        get => _action ?? LocalizationManager.T("IPW_Skip");
        set { if (_action != value) { _action = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DuplicateAction))); } }
    }
    /// <summary>
    /// Compares against the update text as localized at the time of reading.
    /// </summary>
    public bool IsUpdate => DuplicateAction == LocalizationManager.T("IPW_Update");

    public event PropertyChangedEventHandler? PropertyChanged;
}
