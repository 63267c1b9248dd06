// Stand-in of BepInEx's Paths: the folder plugins keep their settings in.
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        static string _configPath;
        /// <summary>Folder of the .cfg files. Settable by the host (stand-in); by default BepInEx/config under the current directory.</summary>
        public static string ConfigPath
        {
            get => _configPath ?? (_configPath = Path.Combine(Path.Combine(Environment.CurrentDirectory, "BepInEx"), "config"));
            set => _configPath = value;
        }
    }
}
