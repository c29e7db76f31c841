/*
 * Plain data holder for one board: nullable player ids for each color, names defaulting to empty,
 * a home-color flag and an integer result.
 */
namespace Pribeno.Core.Models;

public class BoardResultEntry {
    public int Board { get; set; }
    public int? WhiteTpId { get; set; }
    public int? BlackTpId { get; set; }
    public bool HomeIsWhite { get; set; }
    public int Result { get; set; }
    public string WhiteName { get; set; } = string.Empty;
    public string BlackName { get; set; } = string.Empty;
}
