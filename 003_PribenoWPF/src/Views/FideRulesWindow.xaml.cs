/*
 * Shows a read-only reference window for tournament and rating rules. Picking an entry in
 * TopicList shows the entry's text as a title and rebuilds ContentPanel from a sequence of
 * elements. The per-topic iterators produce that sequence, chosen by exact match on the item's
 * displayed text. Any text with no match gets a single fallback paragraph. Each iterator only
 * orders calls to four builder helpers (Ref, H, Para, BulletList), which create new, styled WPF
 * elements on every call. Because nothing is cached, a topic can be shown again and again without
 * reusing an element that already sits in the panel.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MahApps.Metro.Controls;

namespace Pribeno.WPF.Views;

public partial class FideRulesWindow : MetroWindow
{
    /// <summary>
    /// InitializeComponent must run first because it creates the named controls TopicList,
    /// TxtTopicTitle and ContentPanel. Selecting index 0 afterwards raises SelectionChanged, so the
    /// first topic's content is built before the window appears instead of it opening empty.
    /// </summary>
    public FideRulesWindow()
    {
        InitializeComponent();
        TopicList.SelectedIndex = 0;
    }

    /// <summary>
    /// Builds the whole right-hand side for the selected topic. The title comes from the item text,
    /// and the body comes from GetContent for that same text.
    /// </summary>
    private void TopicList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Returns without touching the panel when nothing is selected or the selected item is not
        // a ListBoxItem. In that case the previously shown topic stays visible.
        if (TopicList.SelectedItem is not ListBoxItem selected) return;

        // A null Content becomes an empty string, which matches no case in GetContent and so shows
        // the fallback paragraph rather than throwing.
        var topic = selected.Content?.ToString() ?? "";
        TxtTopicTitle.Text = topic;
        // The old elements must be removed first. Without this, each selection would append its
        // content below the previous topic's content.
        ContentPanel.Children.Clear();

        // The topic methods are iterators, so their elements are created only here, one by one, as
        // the loop pulls them. The yield order is the top-to-bottom order on screen.
        foreach (var element in GetContent(topic))
            ContentPanel.Children.Add(element);
    }

    // ── Inhalt je Thema ──────────────────────────────────────────────────────

    private static IEnumerable<UIElement> GetContent(string topic) => topic switch
    {
        "Schweizer System"           => SwissSystem(),
        "Dutch-Paarungssystem"       => DutchSystem(),
        "Rundenturnier (Round Robin)" => RoundRobin(),
        "Auslosungsregeln"           => DrawingRules(),
        "Tabellenberechnung"         => StandingsCalc(),
        "Buchholz-Wertung"           => Buchholz(),
        "Sonneborn-Berger"           => SonnebornBerger(),
        "Freilos-Regeln"             => ByeRules(),
        "Abwesenheit & Rückzug"      => AbsenceWithdrawal(),
        "DWZ-Berechnung"             => DwzCalc(),
        "ELO-Berechnung (FIDE)"      => EloCalc(),
        _                            => new[] { Para("Kein Inhalt verfügbar.") }
    };

    /// <summary>
    /// The source line comes first, then an intro paragraph, then headed sections. The later topic
    /// methods follow the same pattern, though some go straight from the source line to a heading.
    /// </summary>
    private static IEnumerable<UIElement> SwissSystem()
    {
        // Ref produces the framed source line shown at the top of each topic.
        yield return Ref("FIDE-Handbuch, Abschnitt C.04");
        yield return Para("Im Schweizer System spielt nicht jeder Teilnehmer gegen jeden anderen. Stattdessen wird nach jeder Runde eine Paarung so erstellt, dass Spieler mit gleichen oder ähnlichen Punktzahlen gegeneinander spielen. Die Gesamtzahl der Runden ist vorher festgelegt.");
        yield return H("Grundprinzipien");
        // Each string becomes one dotted row. The number of arguments sets the number of rows.
        yield return BulletList(
            "Spieler mit gleicher Punktzahl werden soweit möglich gepaart.",
            "Rematch (Wiederholungspaarung) ist verboten.",
            "Farbwechsel wird angestrebt: jeder Spieler soll abwechselnd Weiß und Schwarz haben.",
            "Niemand erhält mehr als zweimal hintereinander die gleiche Farbe.",
            "Die Farbbilanz (Anzahl Weiß minus Anzahl Schwarz) soll zwischen -2 und +2 bleiben.",
            "Bei ungerader Teilnehmerzahl erhält ein Spieler ein Freilos (1 Punkt).");
        yield return H("Rundenanzahl");
        // The text is static and is not computed from any tournament data.
        yield return Para("Faustregel: ⌈log₂(n)⌉ bis ⌈log₂(n)⌉ + 1 Runden für n Teilnehmer. Bei 10–15 Spielern: 4–5 Runden, bei 16–30: 5–6, bei 31–100: 6–7, ab 100: 8–9.");
    }

    private static IEnumerable<UIElement> DutchSystem()
    {
        yield return Ref("FIDE-Handbuch C.04.3 (FIDE Dutch System)");
        yield return Para("Das Dutch-System (auch FIDE-Schweizersystem) ist die von FIDE empfohlene Variante der Schweizer Paarung. Es wurde von A.J. Smyslov und J.W.H.A. Goudriaan entwickelt und ist die Grundlage für Computerpaarungsprogramme.");
        yield return H("Paarungsablauf");
        // Strings that begin with a number keep that number as plain text. BulletList still puts
        // its own dot in front of them.
        yield return BulletList(
            "Spieler werden nach Punkten sortiert (Bracket-System).",
            "Die obere Hälfte einer Gruppe (S1) wird gegen die untere Hälfte (S2) gepaart.",
            "Farben werden zugeteilt: Wer Farbanrecht (Farbschuld) hat, bekommt die gewünschte Farbe.",
            "Kann eine Paarung nicht erstellt werden, wird S2 rotiert bis eine zulässige Paarung entsteht.",
            "Floater: Übrig gebliebene Spieler werden in die nächste Gruppe aufgenommen.");
        yield return H("Wichtige Regeln");
        yield return BulletList(
            "Absolute Kriterien (dürfen nie verletzt werden): kein Rematch, Punktdifferenz max. 1 (ggf. mehr bei Notpaarungen).",
            "Bedingte Kriterien (sollen möglichst eingehalten werden): Farb\u00ADabwechslung, Farbdifferenz max. ±2.");
    }

    private static IEnumerable<UIElement> RoundRobin()
    {
        yield return Ref("FIDE-Handbuch C.05 (Round Robin Tournaments)");
        yield return Para("Im Rundenturnier (Round Robin) spielt jeder gegen jeden genau einmal (einfach-rundig) oder zweimal mit getauschten Farben (doppelrundig).");
        yield return H("Berger-Tabelle");
        // Static prose; nothing here derives pairings or round counts.
        yield return Para("Die Paarungen werden nach der Berger-Tabelle ermittelt. Bei n Spielern (n gerade) gibt es n-1 Runden; bei n ungerade gibt es n Runden (ein Spieler hat je Runde ein Freilos).");
        yield return H("Farbzuteilung");
        yield return BulletList(
            "Beim Doppelrundig-Turnier werden in der zweiten Hälfte die Farben der ersten Hälfte getauscht.",
            "Die Startnummer des Spielers bestimmt die Farbzuteilung gemäß Berger-Schema.");
        yield return H("Wertung");
        yield return BulletList(
            "Rangliste primär nach Punkten.",
            "Feinwertung: Direktbegegnung, dann Sonneborn-Berger, dann Anzahl Siege.");
    }

    private static IEnumerable<UIElement> DrawingRules()
    {
        yield return Ref("FIDE-Handbuch C.04.1 § 2");
        yield return H("Erstauslosung (Runde 1)");
        // Three strings become three dotted rows under the heading above them.
        yield return BulletList(
            "Die Startnummern werden durch Losziehung oder nach DWZ/ELO-Einstufung vergeben.",
            "Spieler ohne Wertungszahl werden am Ende der Startrangliste einsortiert.",
            "In Runde 1 erhält die obere Hälfte Weiß, die untere Hälfte Schwarz (oder umgekehrt per Los).");
        yield return H("Freilos-Vergabe");
        yield return Para("Bei ungerader Anzahl erhält der letztplatzierte Spieler aus der untersten Gruppe, der noch kein Freilos erhalten hat, das Freilos (1 Punkt).");
        yield return H("Farb-Prioritäten");
        yield return BulletList(
            "1. Farbrecht: Wer zuletzt die gleiche Farbe zweimal hatte, bekommt die andere.",
            "2. Farbwunsch: Wer mehr von einer Farbe gespielt hat, möchte die andere.",
            "3. Bei Gleichstand: Die stärkere Seite erhält Weiß in Runde 1.");
    }

    private static IEnumerable<UIElement> StandingsCalc()
    {
        yield return Ref("FIDE-Handbuch C.02 (Tiebreaking)");
        yield return Para("Die Rangliste wird zunächst nach Punkten sortiert. Bei Punktgleichheit entscheiden Feinwertungen in der festgelegten Prioritätsreihenfolge.");
        yield return H("Übliche Feinwertungsreihenfolge (Schweizer System)");
        // The numbers inside the strings are part of the text. BulletList does not number its
        // rows.
        yield return BulletList(
            "1. Buchholz Cut 1 (schlechtestes Gegner-Ergebnis abgezogen)",
            "2. Buchholz Full (Summe aller Gegner-Punkte)",
            "3. Sonneborn-Berger-Wertung",
            "4. Direktbegegnung (Resultat der Partie gegen gleichpunktigen Spieler)",
            "5. Anzahl Siege");
        yield return H("Übliche Reihenfolge (Rundenturnier)");
        yield return BulletList(
            "1. Direktbegegnung",
            "2. Sonneborn-Berger",
            "3. Anzahl Siege",
            "4. Koya-System (Punkte gegen obere Hälfte der Tabelle)");
    }

    private static IEnumerable<UIElement> Buchholz()
    {
        yield return Ref("FIDE-Handbuch C.02.2");
        // The escaped quotes put literal double quotes into the displayed sentence.
        yield return Para("Der Buchholz-Wert ist die Summe der Punkte aller Gegner eines Spielers am Ende des Turniers. Er misst die \"Staerke des Feldes\", gegen das ein Spieler angetreten ist.");
        yield return H("Varianten");
        yield return BulletList(
            "Buchholz Full: Summe der Punkte aller Gegner.",
            "Buchholz Cut 1 (Median Buchholz): Das schlechteste Gegner-Ergebnis wird abgezogen.",
            "Buchholz Cut 2: Die zwei schlechtesten Gegner-Ergebnisse werden abgezogen.",
            "Progressive Score: Kumulative Summe der eigenen Punktzahl nach jeder Runde.");
        yield return H("Freilos-Behandlung");
        yield return Para("Spieler mit Freilos erhalten für den Freilos-Eintrag 0 Buchholz-Punkte (der imaginäre Freilos-Gegner hat 0 Punkte). Pribeno implementiert dies nach der FIDE-Standardregel.");
    }

    private static IEnumerable<UIElement> SonnebornBerger()
    {
        yield return Ref("FIDE-Handbuch C.02.3");
        // The formula is shown only as text and is not evaluated anywhere in this class.
        yield return Para("Der Sonneborn-Berger-Wert (auch: Neustadtl-Score) wird berechnet als: Summe der Punkte aller besiegten Gegner + ½ × Summe der Punkte aller Remis-Gegner.");
        yield return H("Berechnung");
        yield return BulletList(
            "Für jeden Sieg: addiere die Endpunktzahl des Gegners.",
            "Für jedes Remis: addiere die halbe Endpunktzahl des Gegners.",
            "Niederlagen zählen 0.",
            "Freilos-Spiele zählen 0.");
        yield return H("Anwendung");
        yield return Para("Hauptsächlich bei Rundenturnieren als erste Feinwertung nach Punkten. Im Schweizer System als ergänzende Feinwertung nach Buchholz.");
    }

    private static IEnumerable<UIElement> ByeRules()
    {
        yield return Ref("FIDE-Handbuch C.04.3 § 4, C.04.1 § 7");
        yield return H("Regelfreilos (Pairing Bye)");
        // Four strings become four rows. Like the other lists, it is rendered with one Grid per
        // row.
        yield return BulletList(
            "Bei ungerader Teilnehmerzahl erhält ein Spieler pro Runde ein Regelfreilos.",
            "Das Freilos zählt wie ein kampfloser Sieg: 1 Punkt.",
            "Ein Spieler erhält höchstens einmal ein Regelfreilos im gesamten Turnier.",
            "Das Freilos wird dem niedrigstplatzierten Spieler ohne vorheriges Freilos zugeteilt.");
        yield return H("Kampflos-Freilos (Full-Point Bye)");
        yield return BulletList(
            "Spieler können vor dem Turnier oder vor bestimmten Runden ein Half-Point Bye beantragen (½ Punkt).",
            "Nach FIDE-Regeln ist ein Half-Point Bye nur für max. 2 Runden und nicht für die letzten 2 Runden möglich.",
            "Full-Point Byes (1 Punkt auf Antrag) sind bei nationalen Turnieren unterschiedlich geregelt.");
    }

    private static IEnumerable<UIElement> AbsenceWithdrawal()
    {
        yield return Ref("FIDE-Handbuch C.04.1 § 5–6");
        yield return H("Abwesenheit (Absent)");
        // The last row describes application behaviour in prose only. This window does not enforce
        // it.
        yield return BulletList(
            "Ein abwesender Spieler wird für die betreffende Runde aus der Auslosung ausgeschlossen.",
            "Er erhält 0 Punkte für diese Runde (kein Freilos).",
            "In der nächsten Runde nimmt er wieder an der Auslosung teil.",
            "Pribeno: \"Abwesend\" gilt nur fuer die naechste Runde, danach automatisch wieder aktiv.");
        yield return H("Rückzug (Withdrawn)");
        yield return BulletList(
            "Ein zurückgezogener Spieler nimmt an keinen weiteren Runden teil.",
            "Seine bisherigen Ergebnisse bleiben in der Wertung der Gegner erhalten.",
            "Für die Buchholz-Wertung werden zurückgezogene Spieler nach FIDE-Regeln unterschiedlich behandelt (Option: ihre Endpunktzahl wird auf den Durchschnitt aller Spieler normiert).",
            "Pribeno: Zurückgezogene Spieler werden aus der Auslosung entfernt, ihre Punkte bleiben erhalten.");
    }

    private static IEnumerable<UIElement> DwzCalc()
    {
        yield return Ref("DSB Ratingordnung, Stand 2023 (§ 6–12)");
        yield return Para("Die Deutsche Wertungszahl (DWZ) ist das offizielle nationale Rating des Deutschen Schachbunds (DSB). Sie wird nach einem Elo-ähnlichen Verfahren berechnet.");
        yield return H("Grundformel");
        // The formula is shown as a plain paragraph, not as a heading or a list row.
        yield return Para("DWZ_neu = DWZ_alt + (800 / E) × (W – We)");
        // Rows starting with two spaces are passed to BulletList unchanged, spaces included.
        yield return BulletList(
            "E = Entwicklungskoeffizient (abhängig von Alter und Anzahl ausgewerteter Partien):",
            "  E = 5 für Spieler mit ≥ 5 Auswertungen und Alter ≥ 25",
            "  E = 30 für Neulinge (erste Auswertung)",
            "W = tatsächlich erzielte Punkte",
            "We = erwartete Punkte basierend auf den Ratingdifferenzen");
        yield return H("Erwartungswert");
        // A plain paragraph; the window computes no expected score.
        yield return Para("We für eine Partie: We = 1 / (1 + 10^((D_Gegner - D_Eigen) / 400)), wobei die Differenz auf max. ±800 begrenzt wird.");
        yield return H("Besonderheiten");
        yield return BulletList(
            "DWZ-Auswertungen finden nach Turnieren oder Ligen statt.",
            "Mindestalter für DWZ: keine Beschränkung, aber Turnieranzahl relevant.",
            "Bei weniger als 5 Partien: vorläufige DWZ (DWZ-Auswertungsnummer 0).");
    }

    private static IEnumerable<UIElement> EloCalc()
    {
        yield return Ref("FIDE-Handbuch B.02 (FIDE Rating Regulations, effective 2022)");
        yield return Para("Die FIDE-Elo ist das internationale Rating-System der FIDE. Es verwendet das gleiche Grundprinzip wie die DWZ, jedoch mit anderen Koeffizienten.");
        yield return H("Grundformel");
        // The formula is displayed as text in a normal paragraph.
        yield return Para("Elo_neu = Elo_alt + K × (W – We)");
        // Three coefficient rows, shown in the order given.
        yield return BulletList(
            "K = 40 für neue Spieler (bis 30 bewertete Partien oder bis Elo ≥ 2300 erreicht)",
            "K = 20 für Spieler mit Elo < 2400",
            "K = 10 für Spieler mit Elo ≥ 2400 (Großmeister-Niveau)");
        yield return H("Erwartungswert");
        yield return Para("We = 1 / (1 + 10^((R_Gegner - R_Eigen) / 400)). Die Differenz wird auf max. ±400 begrenzt.");
        yield return H("Rating-Untergrenze");
        yield return BulletList(
            "Die niedrigste veröffentlichte FIDE-Elo ist 1000.",
            "Erstregistrierung: mind. 5 bewertbare Partien gegen FIDE-gewertete Spieler erforderlich.",
            "Auswertungsperioden: monatlich (seit 2012).");
    }

    // ── Hilfsmethoden ─────────────────────────────────────────────────────────

    private static UIElement Ref(string reference)
    {
        // The box gets the same gold as the text, but with alpha 60 out of 255 so it appears as a
        // pale tint. With a border thickness of zero, the BorderBrush draws no line, so only the
        // fill and rounded corners are visible. The 16-unit bottom margin separates the source
        // line from the first paragraph or heading.
        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(60, 200, 151, 30)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(200, 151, 30)),
            BorderThickness = new Thickness(0, 0, 0, 0),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(10, 5, 10, 5),
            Margin = new Thickness(0, 0, 0, 16)
        };
        // The text gets a book symbol and two spaces in front of it. It is italic, at 12 units,
        // and in the full-opacity gold.
        var tb = new TextBlock
        {
            Text = "📖  " + reference,
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.FromRgb(200, 151, 30)),
            FontStyle = FontStyles.Italic
        };
        // The Border takes the TextBlock as its single child, so the padding applies around the
        // text.
        border.Child = tb;
        // Returned as UIElement so it can sit in the same sequence as the TextBlock-based helpers.
        return border;
    }

    /// <summary>
    /// Headings use bold, 14-unit gold text. The 14-unit top margin sets a section apart from the
    /// block above, and the 6-unit bottom margin keeps it close to its own content. Wrapping lets
    /// long headings break rather than be clipped.
    /// </summary>
    private static UIElement H(string text) => new TextBlock
    {
        Text = text,
        FontSize = 14,
        FontWeight = FontWeights.Bold,
        Foreground = new SolidColorBrush(Color.FromRgb(200, 151, 30)),
        Margin = new Thickness(0, 14, 0, 6),
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// Paragraphs set no Foreground, so they take the inherited text colour. This is unlike H and
    /// Ref, which fix gold. The fixed LineHeight of 20 at size 13 gives the same spacing as the
    /// bullet rows.
    /// </summary>
    private static UIElement Para(string text) => new TextBlock
    {
        Text = text,
        FontSize = 13,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 8),
        LineHeight = 20
    };

    /// <summary>
    /// Builds one vertical panel holding one row per string. With no arguments the result is an
    /// empty StackPanel that adds only its 8-unit bottom margin.
    /// </summary>
    private static UIElement BulletList(params string[] items)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        foreach (var item in items)
        {
            // Each item gets its own Grid, so the dot and the text sit side by side. This lets
            // wrapped lines of a long item stay indented under its own text.
            var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            // The first column is fixed at 18 units for the dot. The second, star-sized column
            // takes all remaining width, so the text wraps at the panel's edge.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The dot has no colour and no LineHeight set. It inherits the text colour and is
            // nudged 4 units from the left edge.
            var dot = new TextBlock { Text = "·", FontSize = 14, Margin = new Thickness(4, 0, 0, 0) };
            // The item text uses the same size and line height as Para, so lists and paragraphs
            // read alike.
            var line = new TextBlock { Text = item, FontSize = 13, TextWrapping = TextWrapping.Wrap, LineHeight = 20 };

            // Column indices are attached properties and must be set. Without them both TextBlocks
            // would default to column 0 and overlap.
            Grid.SetColumn(dot, 0);
            Grid.SetColumn(line, 1);
            grid.Children.Add(dot);
            grid.Children.Add(line);
            panel.Children.Add(grid);
        }
        // The finished panel is one element, so a whole list counts as a single item in the topic
        // sequence.
        return panel;
    }
}
