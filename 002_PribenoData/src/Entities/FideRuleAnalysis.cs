namespace Pribeno.Data;

/// <summary>Zwischengespeichertes Ergebnis der FIDE-Regelanalyse je Regelpfad.</summary>
public class FideRuleAnalysis
{
    public int Id { get; set; }
    public string RulePath { get; set; } = string.Empty;
    public DateTime LastScanned { get; set; }
}
