using BepInEx.Bootstrap;
using UnityEngine;

// The host's part and no more: BepInEx loads the plugin (its Awake runs, then Start on the first
// frame), the game loads its scene, and the game's frames tick.
public static class Host
{
    public static void Start()
    {
        Chainloader.Load(typeof(VeldeVel.VeldeVelPlugin));
        GameScene.Load();
        Frames.Tick();
    }

    public static void Run(int frames)
    {
        for (int i = 0; i < frames; i++) Frames.Tick();
    }

    public static void Main(string[] args)
    {
        Start();
        Run(args.Length > 0 ? int.Parse(args[0]) : 120);
    }
}
