// Stand-in of BepInEx's Chainloader: the loaded plugins by GUID, and (stand-in member) Load, the
// host's way to load plugin classes as BepInEx does at game start.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        /// <summary>The object holding every plugin component ("BepInEx_Manager").</summary>
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Stand-in member: for each type, registers its PluginInfo by GUID, then adds the plugin
        /// to ManagerObject (its Awake runs at once; Start on the next Frames.Tick). A GUID already loaded
        /// is skipped. Returns the new plugin instances.</summary>
        public static BaseUnityPlugin[] Load(params Type[] pluginTypes)
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            var loaded = new List<BaseUnityPlugin>();
            foreach (var type in pluginTypes)
            {
                var metadata = BepInPlugin.Of(type);
                if (PluginInfos.ContainsKey(metadata.GUID)) continue;
                var info = new PluginInfo { Metadata = metadata };
                PluginInfos[metadata.GUID] = info;
                info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                loaded.Add(info.Instance);
            }
            return loaded.ToArray();
        }
    }
}
