/*
 * Lists tournament categories; Open, first and 0, is the default.
 */
namespace Pribeno.Core.Models;

public enum TournamentCategory
{
    Open,
    Youth,
    Women,
    Seniors,
    Veteran
}
