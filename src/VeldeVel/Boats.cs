using HarmonyLib;

namespace VeldeVel
{
    /// <summary>
    /// With BetterMap installed, its boat pins are to use this mod's sailboat. It is found by its
    /// plugin's title, as nothing else of it is known: none of its members is named here, so there
    /// is nothing to join and the hook patches nothing.
    /// </summary>
    internal static class Boats
    {
        internal static void HookBetterMap(Harmony harmony)
        {
            if (!VeldeVelPlugin.BoatPins.Value || !MapPins.Loaded("BetterMap")) return;
            VeldeVelPlugin.Log.LogInfo("BetterMap found: its boat pins keep their own picture (none of its parts is known to this mod).");
        }
    }
}
