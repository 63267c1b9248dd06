using UnityEngine;

namespace VeldeVel
{
    /// <summary>
    /// Work done before anyone looks, a little each frame: once a player has been in the world a
    /// few seconds and the menu is shut, the pool of spare texts is filled a few clones a frame,
    /// and only then is the character viewer given its figure. Opening the menu finds both ready.
    /// </summary>
    internal static class Warmup
    {
        // Two clones a frame until 48 wait in the pool.
        private const int PerFrame = 2, Spares = 48;
        // Seconds a player must have been there, so the world's own loading is left alone.
        private const float Settle = 3f;
        private static Player _seen;
        private static float _since;

        internal static void Tick()
        {
            Player p = Player.m_localPlayer;
            if (p != _seen) { _seen = p; _since = Time.unscaledTime; }
            if (p == null || Time.unscaledTime - _since < Settle || InventoryGui.IsVisible()) return;
            // One job a frame: the spares until the pool is full, then the viewer. Prewarm does
            // its work once and returns at once after that.
            if (GameText.MakeSpares(PerFrame, Spares)) CharViewer.Prewarm();
        }
    }
}
