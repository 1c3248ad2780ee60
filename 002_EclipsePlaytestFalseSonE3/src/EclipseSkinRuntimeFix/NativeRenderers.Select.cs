using System;
using System.Linq;

namespace EclipseSkinRuntimeFix
{
    internal static partial class NativeRenderers
    {
        // Per name, only the best rank stays (skin, then base model, then known native path); equal
        // best ranks all stay, so Single reports the ambiguity. Ordered by path.
        private static T[] Select<T>(T[] all, Func<T, string> name, Func<T, bool> inSkin, Func<T, bool> inModel, Func<T, string> path, Func<T, bool> knownNative)
        {
            Func<T, int> rank = x => inSkin(x) ? 3 : inModel(x) ? 2 : knownNative(x) ? 1 : 0;
            return all.GroupBy(name).SelectMany(g => g.Where(x => rank(x) == g.Max(rank))).OrderBy(path, StringComparer.Ordinal).ToArray();
        }
    }
}
