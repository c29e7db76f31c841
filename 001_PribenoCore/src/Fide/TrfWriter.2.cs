/*
 * Declares a TRF write mode and the pairing system to write, Dutch or Burstein.
 */
namespace Pribeno.Core.Fide;

public enum TrfWriteMode
{
    Full,
    PairingInput,
    Trf26
}

public enum BbpSystem
{
    Dutch,
    Burstein
}
