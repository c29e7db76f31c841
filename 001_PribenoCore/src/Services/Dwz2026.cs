using System;

namespace Pribeno.Core.Services;

/// <summary>
/// DWZ-Auswertung nach der 2026er Stufung: Erwartungswert, K-Wert,
/// DWZ-Änderung mit Mindest-DWZ, Anpassung 2026 und Korrektur der
/// DWZ-Erstvergabe.
/// </summary>
public static class Dwz2026
{
    /// <summary>Korrekturfaktor der DWZ-Erstvergabe.</summary>
    public const double R = 0.08;

    /// <summary>Stufungssteilheit.</summary>
    public const int T = 30;

    public const int U = 800;

    /// <summary>K-Zuschlag für Spieler bis 25 Jahre unter 1600.</summary>
    public const double A1 = 4;

    /// <summary>K-Zuschlag für übrige Spieler unter 1600.</summary>
    public const double A2 = 4;

    /// <summary>K-Obergrenze.</summary>
    public const double Kmax = 80;

    /// <summary>
    /// Mindest-DWZ: eine neue DWZ fällt nie unter diesen Wert.
    /// </summary>
    public const int MinDwz = 1100;

    /// <summary>
    /// Erwartungswert bei Elo-Differenz d über die Normalverteilung mit
    /// Streuung 200·sqrt(2), angenähert durch eine Taylorreihe mit höchstens
    /// 120 Termen.
    /// </summary>
    public static double ExpectedScore(double d)
    {
        const double c = 200.0 * 1.4142135623730951; // 200*sqrt(2)
        double x = d / c;
        // Beyond 4 standard deviations (|d| above about 1131) the result is taken as exactly 1 or
        // 0, so the loop only runs for moderate x, where it converges quickly.
        if (x > 4.0) return 1.0;
        if (x < -4.0) return 0.0;
        double s = 0.0, term = x;
        for (int k = 0; k < 120 && Math.Abs(term) > 1e-14; k++)
        {
            s += term;
            // Ratio of successive terms of the series for the integral of the standard normal
            // density from 0 to x, so each term is built from the previous one without factorials.
            term *= -x * x / 2.0 * (2 * k + 1) / ((k + 1) * (2 * k + 3.0));
        }
        // 0.5 plus that integral is the normal CDF. The clamp keeps a truncated series from
        // leaving 0..1 near |x| = 4.
        return Math.Clamp(0.5 + s / Math.Sqrt(2.0 * Math.PI), 0.0, 1.0);
    }

    /// <summary>
    /// Basis-K-Wert der DWZ-2026-Stufung: Spieler bis 25 Jahre erhalten bei
    /// DWZ &gt;= 2200, übrige Spieler bei DWZ &gt;= 2000 die unterste Tabelle.
    /// Fehlende Indizes und Werte außerhalb von 1..10 werden der Stufe 11
    /// zugeschlagen.
    /// </summary>
    public static int BaseK(int r0, int? index, int? age)
    {
        var k1 = new[] { 60, 60, 48, 46, 44, 42, 40, 38, 36, 34, 32 };
        var k2 = new[] { 60, 60, 44, 42, 40, 38, 36, 34, 32, 30, 28 };
        var k3 = new[] { 60, 60, 41, 39, 37, 35, 33, 31, 29, 27, 25 };
        var ks = age.HasValue && age.Value <= 25
            ? (r0 < 2200 ? k1 : k3)
            : (r0 < 2000 ? k2 : k3);
        // A null index, or one outside 1..10, selects the eleventh entry, the lowest K of the row.
        return ks[(index is >= 1 and <= 10 ? index.Value : 11) - 1];
    }

    /// <summary>
    /// Berechnet den K-Wert der 2026er DWZ-Stufung. Erreicht der Spieler
    /// mindestens den Erwartungswert, werden Spieler bis 20 Jahre unter 2000
    /// um (2000 - DWZ) / 30 angehoben, sonst erhalten Spieler unter 1600 einen
    /// Zuschlag von 4 K-Punkten. Bleibt er darunter, wird K unter 1600 mit
    /// (DWZ + 800) / 2400 gewichtet. Das Ergebnis wird auf 1 Nachkommastelle
    /// kaufmännisch gerundet und bei 80 gedeckelt.
    /// </summary>
    public static double CalcK(int r0, int? index, int? age, bool wAtLeastWe)
    {
        double k = BaseK(r0, index, age);
        double t = 0;
        bool young = age.HasValue && age.Value <= 20;
        if (wAtLeastWe)
        {
            if (young && r0 < 2000)
            {
                // Example: r0 = 1700 gives t = 300 / 30 = 10.
                t = (2000 - r0) / 30.0;
            }
            else if (r0 < 1600)
            {
                t = age.HasValue && age.Value <= 25 ? A1 : A2;
            }
        }

        double z = 1.0;
        if (!wAtLeastWe && r0 < 1600)
        {
            // Example: r0 = 1000 gives z = 1800 / 2400 = 0.75. This weighting applies only to
            // players who scored below expectation.
            z = (r0 + 800) / 2400.0; // (R0 + 800) / 2400
        }

        // Rounding happens before the cap, so the result never exceeds Kmax.
        return Math.Min(Math.Round(k * z + t, 1, MidpointRounding.AwayFromZero), Kmax);
    }

    /// <summary>DeltaR als Integer mit kaufmännischem Runden.</summary>
    public static int Delta(double k, double w, double we)
        => (int)Math.Round(k * (w - we), MidpointRounding.AwayFromZero);

    /// <summary>
    /// Neue DWZ, mindestens <see cref="MinDwz"/>.
    /// </summary>
    public static int NewDwz(int r0, double k, double w, double we)
        => Math.Max(MinDwz, r0 + Delta(k, w, we));

    /// <summary>
    /// Anpassung 2026 einer bestehenden DWZ (Stufenfunktion, stetig an den
    /// Übergängen): &lt;= 1000: R'+400, &lt;= 2110: 0,64·R'+760, sonst R'.
    /// </summary>
    public static int ApplyAdjustment2026(int oldDwz)
    {
        // Zero or negative ratings pass through unchanged.
        if (oldDwz <= 0) return oldDwz;
        // The branches meet at the boundaries: 1000 maps to 1400 either way, and 0.64 · 2110 + 760
        // = 2110.4 rounds to 2110.
        return oldDwz switch
        {
            <= 1000 => oldDwz + 400,
            <= 2110 => (int)Math.Round(0.64 * oldDwz + 760.0, MidpointRounding.AwayFromZero),
            _ => oldDwz,
        };
    }

    /// <summary>
    /// Korrektur der DWZ-Erstvergabe.
    /// r_i ≥ 2000 → r_i; 1100 ≤ r_i &lt; 2000 → r_i + 0,08·(2000 − r_i);
    /// r_i &lt; 1100 → 1100 + 0,72·r_i/11. Int mit kaufmännischem Runden.
    /// </summary>
    public static int FirstDwzCorrection(double ri)
    {
        double dwz = ri >= 2000.0 ? ri
            : ri >= 1100.0 ? ri + R * (2000.0 - ri)
            : 1100.0 + 0.72 * ri / 11.0;
        return (int)Math.Round(dwz, MidpointRounding.AwayFromZero);
    }
}
