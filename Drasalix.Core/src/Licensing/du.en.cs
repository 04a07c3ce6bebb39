#pragma warning disable CS8981 // the name is the one its callers use
// The program's own strings for the trial anchor and the licence service (file name, token
// prefix, endpoint paths, JSON field names, diagnostics) are hidden in the original behind this
// class, which is not part of the source. They are not reconstructed here: every method returns
// string.Empty.
namespace du;

internal static class en
{
    internal static string aT() => string.Empty;
    internal static string aU() => string.Empty;
    internal static string aV() => string.Empty;
    internal static string aW() => string.Empty;
    internal static string aX() => string.Empty;
    internal static string aY() => string.Empty;
    internal static string aZ() => string.Empty;
    internal static string am() => string.Empty;
    internal static string at() => string.Empty;
    internal static string au() => string.Empty;
    internal static string av() => string.Empty;
    internal static string aw() => string.Empty;
    internal static string ax() => string.Empty;
    internal static string ay() => string.Empty;
    internal static string az() => string.Empty;
    internal static string BA() => string.Empty;
    internal static string BB() => string.Empty;
    internal static string BC() => string.Empty;
    internal static string BD() => string.Empty;
    internal static string BE() => string.Empty;
    internal static string BF() => string.Empty;
    internal static string Ba() => string.Empty;
    internal static string Bb() => string.Empty;
    internal static string Bc() => string.Empty;
    internal static string Bd() => string.Empty;
    internal static string Be() => string.Empty;
    internal static string Bf() => string.Empty;
    internal static string DE() => string.Empty;
    internal static string DF() => string.Empty;
    internal static string DG() => string.Empty;
    internal static string DH() => string.Empty;
    internal static string De() => string.Empty;
    internal static string Df() => string.Empty;
    internal static string Dg() => string.Empty;
    internal static string Dh() => string.Empty;
    internal static string M() => string.Empty;
    internal static string R() => string.Empty;
}
