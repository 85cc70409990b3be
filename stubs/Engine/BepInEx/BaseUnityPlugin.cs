// Stand-in for BepInEx's plug-in base and its attribute: a MonoBehaviour given its config file
// and log source from its BepInPlugin attribute when it is created.
using System;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info != null ? info.Name : GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (info != null ? info.GUID : GetType().FullName) + ".cfg"), false, info);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}
