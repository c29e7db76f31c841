/*
 * Lists pairing methods; Dutch is first, value 0, and so the default.
 */
namespace Pribeno.Core.Models;

public enum PairingMethod
{
    Dutch,
    Random,
    Serpentine,
    Manual,
    Burstein
}
