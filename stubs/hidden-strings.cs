// Stand-in for the class that hides this program's own strings; the real one is not part of this
// source. Each accessor returns its own name, except 퍪, the separator of the saved list, which
// holds one executable path a line.
namespace a {
    using System;

    internal static class n {
        internal static string 퍖() => nameof(퍖);
        internal static string 퍙() => nameof(퍙);
        internal static string 퍚() => nameof(퍚);
        internal static string 퍢() => nameof(퍢);
        internal static string 퍣() => nameof(퍣);
        internal static string 퍥() => nameof(퍥);
        internal static string 퍧() => nameof(퍧);
        internal static string 퍲() => nameof(퍲);
        internal static string 퍵() => nameof(퍵);
        internal static string 퍻() => nameof(퍻);
        internal static string 펃() => nameof(펃);
        internal static string 펆() => nameof(펆);
        internal static string 펈() => nameof(펈);
        internal static string 펍() => nameof(펍);
        internal static string 펛() => nameof(펛);
        internal static string 펟() => nameof(펟);
        internal static string 펠() => nameof(펠);
        internal static string 펧() => nameof(펧);
        internal static string 펰() => nameof(펰);
        internal static string 편() => nameof(편);
        internal static string 펾() => nameof(펾);
        internal static string 폇() => nameof(폇);
        internal static string 폌() => nameof(폌);
        internal static string 퍪() => Environment.NewLine;
    }
}
