// Stand-in for the host: the few BepInEx pieces the plug-in uses (not BepInEx itself).
// The config folder is BEPINEX_CONFIG_PATH when set, else ./BepInEx/config.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        private Logging.ManualLogSource _logger;
        protected Logging.ManualLogSource Logger => _logger ??= new Logging.ManualLogSource(GetType().Name);
    }

    public static class Paths
    {
        public static string ConfigPath => Environment.GetEnvironmentVariable("BEPINEX_CONFIG_PATH")
            ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Every line logged, for a host (or a test) to read back.</summary>
        public static readonly List<string> Lines = new();
        /// <summary>When set, lines are also written to standard error.</summary>
        public static bool Echo;
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        private void Log(string level, object data)
        {
            var line = $"[{level}] {data}";
            lock (Lines) Lines.Add(line);
            if (Echo) Console.Error.WriteLine(line);
        }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
        public void LogDebug(object data) => Log("Debug", data);
        public void LogMessage(object data) => Log("Message", data);
    }
}
