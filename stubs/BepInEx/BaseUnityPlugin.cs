// Stand-in of BepInEx's BaseUnityPlugin: the MonoBehaviour every plugin derives from. Constructing
// one reads the class's BepInPlugin attribute and gives it its Info, Logger and Config
// (Paths.ConfigPath/<GUID>.cfg, read at once if it exists, not written until something saves).
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var metadata = BepInPlugin.Of(GetType());
            Info = Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info) ? info
                : new PluginInfo { Metadata = metadata, Instance = this };
            Logger = new ManualLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }
}
