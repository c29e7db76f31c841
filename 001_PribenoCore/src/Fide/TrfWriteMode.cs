namespace Pribeno.Core.Fide;

/// <summary>
/// Welches TRF erzeugt werden soll.
/// </summary>
public enum TrfWriteMode
{
    /// <summary>Informationsformat: Turniername, Mannschaften, Schiedsrichter, volle Tabelle mit Tiebreaks.</summary>
    Full,
    /// <summary>Paarungs-Eingabe fuer BbpPairings.</summary>
    PairingInput,
    /// <summary>Ergebnisuebertragung an die FIDE im TRF-26-Format.</summary>
    Trf26
}
