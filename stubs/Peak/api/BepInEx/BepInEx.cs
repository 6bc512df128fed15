// Stand-in for BepInEx 5 (the plugin loader): the plugin attribute, BaseUnityPlugin, Paths and the log source.
using System;
using System.IO;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string Name { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; }
    }

    public static class Paths
    {
        public static string BepInExRootPath { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Logger = new ManualLogSource(info.Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        // Los oyentes de la consola; el de disco escribe LogOutput.log en la raiz de BepInEx.
        internal static Action<string> Oyentes;
        readonly string fuente;
        public ManualLogSource(string sourceName) { fuente = sourceName; }

        public void LogInfo(object data)
        {
            string linea = "[Info   :" + fuente + "] " + data;
            Oyentes?.Invoke(linea);
            File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), linea + Environment.NewLine);
        }
    }
}
