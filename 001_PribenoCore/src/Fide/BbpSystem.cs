/*
 * Names the two pairing systems, Dutch and Burstein; Dutch is 0, the default.
 */
namespace Pribeno.Core.Fide;

public enum BbpSystem { Dutch, Burstein }
