/*
 * Two scoring systems; Standard is 0 and so the default.
 */
namespace Pribeno.Core.Models;

public enum ScoreSystem
{
    Standard,

    Football,
}
