using System;
using System.Linq;

namespace Valnetix.FalseSonNativeSkins
{
    internal static partial class NativeRenderers
    {
        /// <summary>
        /// Per name, keeps the renderers of the best rank: named by the selected skin, then by the
        /// model's base renderer infos, then on a known native path, so a same-named extra renderer
        /// loses to the native one. Equals of the best rank all stay; the result is ordered by path.
        /// </summary>
        private static T[] Select<T>(
            T[] renderers, Func<T, string> name, Func<T, bool> inSkin, Func<T, bool> inModel,
            Func<T, string> path, Func<T, bool> knownNative)
        {
            Func<T, int> rank = x => inSkin(x) ? 3 : inModel(x) ? 2 : knownNative(x) ? 1 : 0;
            return renderers
                .GroupBy(name)
                .SelectMany(group => group.Where(x => rank(x) == group.Max(rank)))
                .OrderBy(path, StringComparer.Ordinal)
                .ToArray();
        }
    }
}
