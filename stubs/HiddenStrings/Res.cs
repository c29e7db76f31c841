/*
 * STAND-IN for the FIDE rating list service's hidden string class. The service reads its download
 * addresses, user agent and XML element names from a class that hides them from a reader, and that
 * class is not in the sources. Nothing is decoded or written out in plain text: every member is a
 * placeholder "(hidden Name)", which is no address and no XML element name, so a download fails and
 * a parse finds no players.
 */
namespace Pribeno.Core.Services;

internal static class Res
{
    internal const string B = "(hidden B)";
    internal const string Bl = "(hidden Bl)";
    internal const string E = "(hidden E)";
    internal const string Fed = "(hidden Fed)";
    internal const string Id = "(hidden Id)";
    internal const string N = "(hidden N)";
    internal const string PL = "(hidden PL)";
    internal const string R = "(hidden R)";
    internal const string RaBlitz = "(hidden RaBlitz)";
    internal const string RaWomen = "(hidden RaWomen)";
    internal const string RaRapid = "(hidden RaRapid)";
    internal const string RaStd = "(hidden RaStd)";
    internal const string Rp = "(hidden Rp)";
    internal const string S = "(hidden S)";
    internal const string T = "(hidden T)";
    internal const string UA = "(hidden UA)";
    internal const string WT = "(hidden WT)";
    internal const string X = "(hidden X)";
    internal const string XmlEx = "(hidden XmlEx)";
}
