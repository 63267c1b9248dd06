// Stand-in of the mod BetterMap: a plugin by that title. VeldeVel's Boats.HookBetterMap knows it by its title
// alone and names none of its members.
using BepInEx;

namespace BetterMap
{
    [BepInPlugin("bettermap", "BetterMap", "1.0.0")]
    public class BetterMap : BaseUnityPlugin { }
}
