using Jotunn.Entities;
using Jotunn.Managers;

namespace FensaroCore.Common
{
    /// <summary>
    /// The shared build menu category of FENSARO mods.
    /// </summary>
    internal static class KyCategory
    {
        internal const string Name = "KY-Items";

        /// <summary>
        /// The build menu category of one piece.
        /// </summary>
        internal static string For(string piece)
        {
            ModLog.Verbose("KyCategory: piece '" + piece + "' goes into the build menu category '" + Name + "'");
            return Name;
        }
    }
}
