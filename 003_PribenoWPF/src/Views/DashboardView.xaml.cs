namespace Pribeno.WPF.Views;

/// <summary>One pairing row for the dashboard.</summary>
public record DashboardPairing(
    int BoardNumber,
    string WhiteName,
    string WhiteRatingStr,
    string BlackName,
    string BlackRatingStr,
    string ResultDisplay);

/// <summary>One activity feed item.</summary>
public record ActivityEntry(
    string Icon,
    string Text,
    string TimeStr);
