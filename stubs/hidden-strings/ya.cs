// Stand-in for the obfuscator's string table that 002's live stash scan and sort session read their
// hidden strings from (anchor names, messages, labels). It decodes nothing and holds no plain text:
// each accessor returns its own name as a placeholder, so no anchor is named by it and a job whose
// result depends on a hidden string stops at that point (the live stash scan at its anchor lookup).

namespace TorraLix.Runtime;

#pragma warning disable CS8981 // the table's own lower-case names

internal static class ya
{
    internal static class abq
    {
        internal static string XY() => nameof(XY);

        internal static string xR() => nameof(xR);

        internal static string aN() => nameof(aN);

        internal static string Ll() => nameof(Ll);

        internal static string LM() => nameof(LM);

        internal static string Lm() => nameof(Lm);

        internal static string LN() => nameof(LN);

        internal static string Ln() => nameof(Ln);

        internal static string LA() => nameof(LA);

        internal static string LB() => nameof(LB);

        internal static string Lb() => nameof(Lb);

        internal static string La() => nameof(La);

        internal static string an() => nameof(an);

        internal static string LC() => nameof(LC);
    }
}
