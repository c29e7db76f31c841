/*
 * Shows a reference page of FIDE rule topics: a topic list plus a content panel built in code for
 * the selected topic. The constructor picks the starting topic, and the selection handler rebuilds
 * the title and content whenever the selection moves. GetContent maps the selected item's Tag
 * string to one builder per topic. Every builder yields a reference banner, paragraphs, headings
 * and bullet lists, with text taken from LocalizationManager.T keys. The small factories at the
 * end (Ref, H, Para, BulletList) fix fonts, margins and colors so all topics look alike.
 */
using Pribeno.WPF.Localization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Pribeno.WPF.Views;

/// <summary>Übersicht der relevanten FIDE-Regelungen.</summary>
public partial class FideRulesPage : UserControl
{
    /// <summary>
    /// Chains to the main constructor with null, so the first topic in the list is shown.
    /// </summary>
    public FideRulesPage() : this(null) { }

    /// <param name="initialTopic">Tag des zuerst anzuzeigenden Eintrags (z. B. "Swiss"), oder null für den ersten.</param>
    public FideRulesPage(string? initialTopic)
    {
        // Must run first: TopicList, TxtTopicTitle and ContentPanel are created from the XAML and
        // are null before this call.
        InitializeComponent();
        if (!string.IsNullOrEmpty(initialTopic))
        {
            // Every item in TopicList must be a ListBoxItem, because the typed foreach casts each
            // one and throws on anything else.
            foreach (ListBoxItem it in TopicList.Items)
            {
                // Tags match without regard to case, so "swiss" selects the item tagged "Swiss".
                // The content switch later sees the item's own Tag, not this argument, so its
                // case-sensitive match still works.
                if (string.Equals(it.Tag?.ToString(), initialTopic,
                    StringComparison.OrdinalIgnoreCase))
                {
                    // Setting the selection raises SelectionChanged, which fills the content
                    // panel. Returning here skips the fallback below.
                    TopicList.SelectedItem = it;
                    return;
                }
            }
        }
        // Reached for a null, empty or unmatched topic, e.g. "Unknown" selects the first item.
        // This assumes the list holds at least one item.
        TopicList.SelectedIndex = 0;
    }

    /// <summary>Tag (Schlüssel) des aktuell angezeigten Themas.</summary>
    public string? CurrentTopic => (TopicList.SelectedItem as ListBoxItem)?.Tag?.ToString();

    /// <summary>
    /// Rebuilds the visible topic from scratch on each selection: the title comes from the item's
    /// Content and the body from GetContent, keyed by its Tag.
    /// </summary>
    private void TopicList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // When the selection is cleared or is not a ListBoxItem, the previous title and content
        // stay on screen.
        if (TopicList.SelectedItem is not ListBoxItem it) return;
        TxtTopicTitle.Text = it.Content?.ToString() ?? "";
        // Old elements are removed before new ones are added. The builders create fresh elements
        // on each call, so no element is ever added to a second parent.
        ContentPanel.Children.Clear();
        // A missing Tag becomes "", which falls to the default case and shows the single "no
        // content" paragraph.
        foreach (var el in GetContent(it.Tag?.ToString() ?? ""))
            ContentPanel.Children.Add(el);
    }

    // ── Content-Fabrik ────────────────────────────────────────────
    private static IEnumerable<UIElement> GetContent(string tag) => tag switch
    {
        "Swiss"           => SwissSystem(),
        "Dutch"           => DutchSystem(),
        "Serpentine"      => SerpentineSeeding(),
        "RoundRobin"      => RoundRobin(),
        "DrawingRules"    => DrawingRules(),
        "Standings"       => StandingsCalc(),
        "Buchholz"        => Buchholz(),
        "SonnebornBerger" => SonnebornBerger(),
        "Bye"             => ByeRules(),
        "Absence"         => AbsenceWithdrawal(),
        "Dwz"             => DwzCalc(),
        "Elo"             => EloCalc(),
        "TeamDsb"         => TeamTournamentDsb(),
        "TeamColor"       => TeamColorRules(),
        "TeamScoring"     => TeamScoringRules(),
        _                 => new[] { Para(LocalizationManager.T("Fide_NoContent")) }
    };

    // ─── Regel-Methoden ────────────────────────────────────────────
    private static IEnumerable<UIElement> SwissSystem()
    {
        // Each topic starts with its source reference banner, then alternates headings with a
        // paragraph or bullet list. Because of yield return, the elements are built only when the
        // selection handler enumerates the sequence.
        yield return Ref(LocalizationManager.T("Fide_Swiss_Ref"));
        yield return Para(LocalizationManager.T("Fide_Swiss_P1"));
        yield return H(LocalizationManager.T("Fide_Swiss_H1")); yield return BList("Fide_Swiss_B1", "Fide_Swiss_B2", "Fide_Swiss_B3", "Fide_Swiss_B4", "Fide_Swiss_B5", "Fide_Swiss_B6");
        yield return H(LocalizationManager.T("Fide_Swiss_H2")); yield return Para(LocalizationManager.T("Fide_Swiss_P2"));
    }

    private static IEnumerable<UIElement> DutchSystem()
    {
        yield return Ref(LocalizationManager.T("Fide_Dutch_Ref"));
        yield return Para(LocalizationManager.T("Fide_Dutch_P1"));
        yield return H(LocalizationManager.T("Fide_Dutch_H1")); yield return BList("Fide_Dutch_B1", "Fide_Dutch_B2", "Fide_Dutch_B3", "Fide_Dutch_B4", "Fide_Dutch_B5");
        yield return H(LocalizationManager.T("Fide_Dutch_H2")); yield return BList("Fide_Dutch_B6", "Fide_Dutch_B7");
    }

    private static IEnumerable<UIElement> RoundRobin()
    {
        yield return Ref(LocalizationManager.T("Fide_Rr_Ref"));
        yield return Para(LocalizationManager.T("Fide_Rr_P1"));
        yield return H(LocalizationManager.T("Fide_Rr_H1")); yield return Para(LocalizationManager.T("Fide_Rr_P2"));
        yield return H(LocalizationManager.T("Fide_Rr_H2")); yield return BList("Fide_Rr_B1", "Fide_Rr_B2");
        yield return H(LocalizationManager.T("Fide_Rr_H3")); yield return BList("Fide_Rr_B3", "Fide_Rr_B4");
    }

    private static IEnumerable<UIElement> DrawingRules()
    {
        yield return Ref(LocalizationManager.T("Fide_Draw_Ref"));
        yield return H(LocalizationManager.T("Fide_Draw_H1")); yield return BList("Fide_Draw_B1", "Fide_Draw_B2", "Fide_Draw_B3");
        yield return H(LocalizationManager.T("Fide_Draw_H2")); yield return Para(LocalizationManager.T("Fide_Draw_P1"));
        yield return H(LocalizationManager.T("Fide_Draw_H3")); yield return BList("Fide_Draw_B4", "Fide_Draw_B5", "Fide_Draw_B6");
    }

    private static IEnumerable<UIElement> StandingsCalc()
    {
        yield return Ref(LocalizationManager.T("Fide_Stand_Ref"));
        yield return Para(LocalizationManager.T("Fide_Stand_P1"));
        yield return H(LocalizationManager.T("Fide_Stand_H1")); yield return BList("Fide_Stand_B1", "Fide_Stand_B2", "Fide_Stand_B3", "Fide_Stand_B4", "Fide_Stand_B5");
        yield return H(LocalizationManager.T("Fide_Stand_H2")); yield return BList("Fide_Stand_B6", "Fide_Stand_B7", "Fide_Stand_B8", "Fide_Stand_B9");
    }

    private static IEnumerable<UIElement> Buchholz()
    {
        yield return Ref(LocalizationManager.T("Fide_Buch_Ref"));
        yield return Para(LocalizationManager.T("Fide_Buch_P1"));
        yield return H(LocalizationManager.T("Fide_Buch_H1")); yield return BList("Fide_Buch_B1", "Fide_Buch_B2", "Fide_Buch_B3", "Fide_Buch_B4");
        yield return H(LocalizationManager.T("Fide_Buch_H2")); yield return Para(LocalizationManager.T("Fide_Buch_P2"));
    }

    private static IEnumerable<UIElement> SonnebornBerger()
    {
        yield return Ref(LocalizationManager.T("Fide_SoBe_Ref"));
        yield return Para(LocalizationManager.T("Fide_SoBe_P1"));
        yield return H(LocalizationManager.T("Fide_SoBe_H1")); yield return BList("Fide_SoBe_B1", "Fide_SoBe_B2", "Fide_SoBe_B3", "Fide_SoBe_B4");
        yield return H(LocalizationManager.T("Fide_SoBe_H2")); yield return Para(LocalizationManager.T("Fide_SoBe_P2"));
    }

    private static IEnumerable<UIElement> ByeRules()
    {
        yield return Ref(LocalizationManager.T("Fide_Bye_Ref"));
        yield return H(LocalizationManager.T("Fide_Bye_H1")); yield return BList("Fide_Bye_B1", "Fide_Bye_B2", "Fide_Bye_B3", "Fide_Bye_B4");
        yield return H(LocalizationManager.T("Fide_Bye_H2")); yield return BList("Fide_Bye_B5", "Fide_Bye_B6", "Fide_Bye_B7");
    }

    private static IEnumerable<UIElement> AbsenceWithdrawal()
    {
        yield return Ref(LocalizationManager.T("Fide_Abs_Ref"));
        yield return H(LocalizationManager.T("Fide_Abs_H1")); yield return BList("Fide_Abs_B1", "Fide_Abs_B2", "Fide_Abs_B3", "Fide_Abs_B4");
        yield return H(LocalizationManager.T("Fide_Abs_H2")); yield return BList("Fide_Abs_B5", "Fide_Abs_B6", "Fide_Abs_B7", "Fide_Abs_B8");
    }

    private static IEnumerable<UIElement> DwzCalc()
    {
        yield return Ref(LocalizationManager.T("Fide_Dwz_Ref"));
        yield return Para(LocalizationManager.T("Fide_Dwz_P1"));
        yield return H(LocalizationManager.T("Fide_Dwz_H1")); yield return Para(LocalizationManager.T("Fide_Dwz_P2"));
        // Under heading H1 a paragraph is followed directly by a bullet list, with no heading
        // between them.
        yield return BList("Fide_Dwz_B1", "Fide_Dwz_B2", "Fide_Dwz_B3", "Fide_Dwz_B4", "Fide_Dwz_B5");
        yield return H(LocalizationManager.T("Fide_Dwz_H2")); yield return Para(LocalizationManager.T("Fide_Dwz_P3"));
        yield return H(LocalizationManager.T("Fide_Dwz_H3")); yield return BList("Fide_Dwz_B6", "Fide_Dwz_B7", "Fide_Dwz_B8");
    }

    private static IEnumerable<UIElement> SerpentineSeeding()
    {
        yield return Ref(LocalizationManager.T("Fide_Serp_Ref"));
        yield return Para(LocalizationManager.T("Fide_Serp_P1"));
        yield return H(LocalizationManager.T("Fide_Serp_H1")); yield return BList("Fide_Serp_B1", "Fide_Serp_B2", "Fide_Serp_B3", "Fide_Serp_B4");
        yield return H(LocalizationManager.T("Fide_Serp_H2")); yield return Para(LocalizationManager.T("Fide_Serp_P2"));
    }

    private static IEnumerable<UIElement> TeamTournamentDsb()
    {
        yield return Ref(LocalizationManager.T("Fide_TeamDsb_Ref"));
        yield return Para(LocalizationManager.T("Fide_TeamDsb_P1"));
        yield return H(LocalizationManager.T("Fide_TeamDsb_H1")); yield return BList("Fide_TeamDsb_B1", "Fide_TeamDsb_B2", "Fide_TeamDsb_B3", "Fide_TeamDsb_B4");
        yield return H(LocalizationManager.T("Fide_TeamDsb_H2")); yield return Para(LocalizationManager.T("Fide_TeamDsb_P2"));
    }

    private static IEnumerable<UIElement> TeamColorRules()
    {
        yield return Ref(LocalizationManager.T("Fide_TeamColor_Ref"));
        yield return Para(LocalizationManager.T("Fide_TeamColor_P1"));
        yield return H(LocalizationManager.T("Fide_TeamColor_H1")); yield return Para(LocalizationManager.T("Fide_TeamColor_P2"));
        yield return H(LocalizationManager.T("Fide_TeamColor_H2")); yield return Para(LocalizationManager.T("Fide_TeamColor_P3"));
        yield return H(LocalizationManager.T("Fide_TeamColor_H3")); yield return Para(LocalizationManager.T("Fide_TeamColor_P4"));
    }

    private static IEnumerable<UIElement> TeamScoringRules()
    {
        yield return Ref(LocalizationManager.T("Fide_TeamScore_Ref"));
        yield return H(LocalizationManager.T("Fide_TeamScore_H1")); yield return Para(LocalizationManager.T("Fide_TeamScore_P1"));
        yield return H(LocalizationManager.T("Fide_TeamScore_H2")); yield return Para(LocalizationManager.T("Fide_TeamScore_P2"));
        yield return H(LocalizationManager.T("Fide_TeamScore_H3")); yield return Para(LocalizationManager.T("Fide_TeamScore_P3"));
        // Heading H3 covers two paragraphs, P3 and P4, before the next heading.
        yield return Para(LocalizationManager.T("Fide_TeamScore_P4"));
        yield return H(LocalizationManager.T("Fide_TeamScore_H4")); yield return Para(LocalizationManager.T("Fide_TeamScore_P5"));
    }
    private static IEnumerable<UIElement> EloCalc()
    {
        yield return Ref(LocalizationManager.T("Fide_Elo_Ref"));
        yield return Para(LocalizationManager.T("Fide_Elo_P1"));
        yield return H(LocalizationManager.T("Fide_Elo_H1")); yield return Para(LocalizationManager.T("Fide_Elo_P2"));
        // As in DwzCalc, the H1 section is a paragraph followed by a bullet list.
        yield return BList("Fide_Elo_B1", "Fide_Elo_B2", "Fide_Elo_B3");
        yield return H(LocalizationManager.T("Fide_Elo_H2")); yield return Para(LocalizationManager.T("Fide_Elo_P3"));
        yield return H(LocalizationManager.T("Fide_Elo_H3")); yield return BList("Fide_Elo_B4", "Fide_Elo_B5", "Fide_Elo_B6");
    }

    // BulletList mit lokalisierten Schlüsseln
    private static UIElement BList(params string[] keys) => BulletList(keys.Select(LocalizationManager.T).ToArray());

    /// <summary>
    /// Builds the reference banner: a rounded Border holding one italic 12-point line prefixed with
    /// a book symbol. Its background uses the heading accent color at alpha 60 out of 255.
    /// </summary>
    private static UIElement Ref(string reference)
    {
        var b = new Border
        {
            Background    = new SolidColorBrush(Color.FromArgb(60, 200, 151, 30)),
            BorderBrush   = new SolidColorBrush(Color.FromRgb(200, 151, 30)),
            BorderThickness = new Thickness(0),
            CornerRadius  = new CornerRadius(4),
            Padding       = new Thickness(10, 5, 10, 5),
            Margin        = new Thickness(0, 0, 0, 16)
        };
        // The text uses the banner background's color at full opacity, so it stays readable
        // against the translucent fill.
        b.Child = new TextBlock
        {
            Text       = "📖  " + reference,
            FontSize   = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(200, 151, 30)),
            FontStyle  = FontStyles.Italic
        };
        return b;
    }

    /// <summary>
    /// Headings are bold 14-point text in the accent color. They have more space above (14) than
    /// below (6), so each heading groups with the block that follows it.
    /// </summary>
    private static UIElement H(string text) => new TextBlock
    {
        Text = text, FontSize = 14, FontWeight = FontWeights.Bold,
        Foreground = new SolidColorBrush(Color.FromRgb(200, 151, 30)),
        Margin = new Thickness(0, 14, 0, 6),
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// Body paragraph. It takes the theme's SfTextBrush if the application defines it as a Brush,
    /// otherwise a fixed light color, so text still shows without that resource.
    /// </summary>
    private static UIElement Para(string text) => new TextBlock
    {
        Text = text, FontSize = 13, TextWrapping = TextWrapping.Wrap,
        Foreground = Application.Current.TryFindResource("SfTextBrush") as Brush
                     ?? new SolidColorBrush(Color.FromRgb(220, 216, 205)),
        Margin = new Thickness(0, 0, 0, 8), LineHeight = 20
    };

    /// <summary>
    /// Lays out the items as a vertical stack with one row per string; e.g. three strings give a
    /// StackPanel holding three two-column Grids.
    /// </summary>
    private static UIElement BulletList(params string[] items)
    {
        // Looked up once and shared by every bullet and text in the list, with the same fallback
        // as Para.
        var brush = Application.Current.TryFindResource("SfTextBrush") as Brush
                    ?? new SolidColorBrush(Color.FromRgb(220, 216, 205));
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        foreach (var item in items)
        {
            var row = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            // A fixed 18-unit bullet column plus a star column for the text keeps wrapped lines
            // indented under the first line of text rather than under the bullet.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var dot = new TextBlock { Text = "·", FontSize = 14, Margin = new Thickness(4, 0, 0, 0), Foreground = brush };
            var txt = new TextBlock
            {
                Text = item, FontSize = 13, TextWrapping = TextWrapping.Wrap, LineHeight = 20, Foreground = brush
            };
            // The column has to be set on each child; without it both TextBlocks would overlap in
            // column 0.
            Grid.SetColumn(dot, 0); Grid.SetColumn(txt, 1);
            row.Children.Add(dot); row.Children.Add(txt);
            panel.Children.Add(row);
        }
        // An empty items array still returns the panel, which then shows only its bottom margin.
        return panel;
    }
}
