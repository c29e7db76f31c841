namespace Pribeno.Data;

/// <summary>Gespeicherte Buchholz-Werte; die Werte liegen als JSON-Spalte in der Datei.</summary>
public class BuchholzSnapshot
{
    public int Id { get; set; }
    public double[] HalfPointsValuesJson { get; set; } = Array.Empty<double>();
}
