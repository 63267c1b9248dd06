using System.Collections.Generic;

namespace VeldeVel
{
    internal static partial class IconArt
    {
        /// <summary>
        /// Only IconArt's static initialization can assign this; entries stay mutable.
        /// </summary>
        internal static readonly Dictionary<string, string> Png;
    }
}
