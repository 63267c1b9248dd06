// Stand-in of BepInEx's plugin attributes and plugin record: BepInPlugin names a plugin class
// (GUID, Name, Version); PluginInfo is what the loader keeps of each loaded plugin.
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        /// <summary>The version string parsed; null when it is not a valid version.</summary>
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            System.Version.TryParse(Version, out var v);
            this.Version = v;
        }

        internal static BepInPlugin Of(Type type) =>
            (BepInPlugin)GetCustomAttribute(type, typeof(BepInPlugin))
            ?? throw new InvalidOperationException(type.FullName + " has no BepInPlugin attribute.");
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        /// <summary>The plugin's component; set once AddComponent has returned (after its Awake).</summary>
        public BaseUnityPlugin Instance { get; internal set; }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }
}
