/*
 * STAND-IN for the DWZ report writer's hidden string class. The writer reads its XML element names
 * and texts from a class that hides them from a reader, and that class is not in the sources. It is
 * not decoded or written out in plain text: every member refuses, so building or sending a DWZ
 * report fails with NotSupportedException while everything around it builds and runs.
 */
internal static class bz
{
    internal static class ci
    {
        private static string Hidden() =>
            throw new System.NotSupportedException("The DWZ report's texts are hidden and not available in this build.");

        internal static string @as() => Hidden();
        internal static string BA() => Hidden();
        internal static string BB() => Hidden();
        internal static string BC() => Hidden();
        internal static string BD() => Hidden();
        internal static string BE() => Hidden();
        internal static string BF() => Hidden();
        internal static string BG() => Hidden();
        internal static string BH() => Hidden();
        internal static string BI() => Hidden();
        internal static string BJ() => Hidden();
        internal static string BK() => Hidden();
        internal static string BL() => Hidden();
        internal static string BM() => Hidden();
        internal static string BN() => Hidden();
        internal static string BO() => Hidden();
        internal static string BP() => Hidden();
        internal static string BQ() => Hidden();
        internal static string BR() => Hidden();
        internal static string BS() => Hidden();
        internal static string BT() => Hidden();
        internal static string BU() => Hidden();
        internal static string BV() => Hidden();
        internal static string BW() => Hidden();
        internal static string BX() => Hidden();
        internal static string Ba() => Hidden();
        internal static string Bb() => Hidden();
        internal static string Bc() => Hidden();
        internal static string Bd() => Hidden();
        internal static string Be() => Hidden();
        internal static string Bf() => Hidden();
        internal static string Bg() => Hidden();
        internal static string Bh() => Hidden();
        internal static string Bi() => Hidden();
        internal static string Bj() => Hidden();
        internal static string Bk() => Hidden();
        internal static string Bl() => Hidden();
        internal static string Bm() => Hidden();
        internal static string Bn() => Hidden();
        internal static string Bo() => Hidden();
        internal static string Bp() => Hidden();
        internal static string Bq() => Hidden();
        internal static string Br() => Hidden();
        internal static string Bs() => Hidden();
        internal static string Bt() => Hidden();
        internal static string Bu() => Hidden();
        internal static string Bv() => Hidden();
        internal static string Bw() => Hidden();
        internal static string aB() => Hidden();
        internal static string aL() => Hidden();
        internal static string aM() => Hidden();
        internal static string aN() => Hidden();
        internal static string aO() => Hidden();
        internal static string aP() => Hidden();
        internal static string aQ() => Hidden();
        internal static string aR() => Hidden();
        internal static string aS() => Hidden();
        internal static string aT() => Hidden();
        internal static string aU() => Hidden();
        internal static string aV() => Hidden();
        internal static string aW() => Hidden();
        internal static string aX() => Hidden();
        internal static string aY() => Hidden();
        internal static string aZ() => Hidden();
        internal static string aa() => Hidden();
        internal static string ak() => Hidden();
        internal static string al() => Hidden();
        internal static string am() => Hidden();
        internal static string an() => Hidden();
        internal static string ao() => Hidden();
        internal static string ap() => Hidden();
        internal static string aq() => Hidden();
        internal static string ar() => Hidden();
        internal static string at() => Hidden();
        internal static string au() => Hidden();
        internal static string av() => Hidden();
        internal static string aw() => Hidden();
        internal static string ax() => Hidden();
        internal static string ay() => Hidden();
        internal static string az() => Hidden();
    }
}
