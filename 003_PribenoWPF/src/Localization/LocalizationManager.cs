using System;
using System.Globalization;
using System.Resources;
using System.Windows.Data;
using System.Windows.Markup;

namespace Pribeno.WPF.Localization;

/// <summary>
/// Hält die aktuelle Culture und liefert lokalisierte Strings.
/// Indizierung mit Resx-Schlüssel: LocalizationManager.Instance["Msg_Saved"]
/// Culture wechseln feuert PropertyChanged("Item[]") → alle per {loc:Loc} gebundenen UI-Stellen aktualisieren sich.
/// </summary>
public sealed class LocalizationManager : System.ComponentModel.INotifyPropertyChanged
{
    public static LocalizationManager Instance { get; } = new();

    private readonly ResourceManager _rm = new(
        "Pribeno.WPF.Localization.Strings",
        typeof(LocalizationManager).Assembly);

    private CultureInfo _culture = CultureInfo.CurrentUICulture;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// A missing key shows as !key!, which keeps untranslated text visible in the UI.
    /// </summary>
    public string this[string key] => _rm.GetString(key, _culture) ?? $"!{key}!";

    public CultureInfo Culture => _culture;

    public void SetCulture(string code)
    {
        // A blank or unknown culture code falls back to German.
        if (string.IsNullOrWhiteSpace(code)) code = "de";
        try { SetCulture(new CultureInfo(code)); }
        catch (CultureNotFoundException) { SetCulture(new CultureInfo("de")); }
    }

    public void SetCulture(CultureInfo culture)
    {
        _culture = culture;
        // The default thread culture is set too, so threads created later also use the new
        // language.
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        // Notifying "Item[]" refreshes every indexer binding at once, so each Loc binding re-reads
        // its key.
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Item[]"));
    }

    /// <summary>Ad-hoc-Lookup (Fallback für Codebehind and View-Models).</summary>
    public static string T(string key) => Instance[key];
}

/// <summary>XAML-Markup: <c>{loc:Loc Key=Btn_Save}</c> or <c>{loc:Loc Btn_Save}</c> — binds to LocalizationManager.Instance[key] and refreshes on culture change.</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class LocExtension : MarkupExtension
{
    public string Key { get; set; } = "";

    public LocExtension() { }
    public LocExtension(string key) => Key = key;

    public override object ProvideValue(IServiceProvider serviceProvider)
    {
        // Binds the indexer path instead of returning a fixed string, so the text follows later
        // culture changes.
        var binding = new Binding($"[{Key}]")
        {
            Source = LocalizationManager.Instance,
            Mode = BindingMode.OneWay
        };
        return binding.ProvideValue(serviceProvider);
    }
}

/// <summary>XAML-Markup: <c>{loc:T L.Pdb.Title}</c> — the key path L.Area.Name stands for the resource key Area_Name, bound like <see cref="LocExtension"/>.</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TExtension : MarkupExtension
{
    public string Path { get; set; } = "";

    public TExtension() { }
    public TExtension(string path) => Path = path;

    public override object ProvideValue(IServiceProvider serviceProvider)
        => new LocExtension(Path.StartsWith("L.") ? Path[2..].Replace('.', '_') : Path).ProvideValue(serviceProvider);
}
