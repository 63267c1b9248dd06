// The art here is a blank placeholder: every icon name maps to one shared 1 x 1 transparent PNG,
// as the icons' pictures are not at hand. Real art replaces the entries by name.
using System.Collections.Generic;

namespace VeldeVel
{
    internal static partial class IconArt
    {
        /// <summary>
        /// Only IconArt's static initialization can assign this; entries stay mutable.
        /// </summary>
        internal static readonly Dictionary<string, string> Png;

        // A 1 x 1 fully transparent PNG, as base64.
        private const string Blank = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR4nGNgAAIAAAUAAXpeqz8AAAAASUVORK5CYII=";

        // One entry for each name StatIcons is asked for: by name (character sheet, PvP button,
        // party panel, skills page) and by stat label (StatIcons.For).
        static IconArt()
        {
            Png = new Dictionary<string, string>();
            foreach (string name in new[] {
                "dagger", "shield", "wind", "speed", "adrenaline", "blockforce", "regen", "harvest",
                "blunt", "slash", "pierce", "fire", "frost", "lightning", "poison", "spirit",
                "health", "stamina", "eitr", "weight", "durability" })
                Png[name] = Blank;
        }
    }
}
