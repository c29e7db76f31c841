/*
 * Lists tournament modes; Swiss, first and 0, is the default.
 */
namespace Pribeno.Core.Models;

public enum TournamentMode
{
    Swiss,
    RoundRobin,
    Knockout
}
