/*
 * Orders the editions by value: Free 0, below Verein 10, below Profi 20.
 */
namespace Pribeno.Core.Licensing;

/// <summary>
/// Edition des Lizenz-Tokens.
/// </summary>
public enum LicenseEdition
{
    Free = 0,
    Verein = 10,
    Profi = 20
}
