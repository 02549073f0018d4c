// Stand-in for the BepInEx mod loader (BepInEx.Logging): plain working replacement for running the plug-in outside the game.
using System;

namespace BepInEx.Logging
{
    /// <summary>A named log that writes "[Level:Source] message" lines to the console.</summary>
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        private void Write(string level, object data)
        {
            Console.Out.WriteLine("[" + level + ":" + SourceName + "] " + data);
        }
    }
}
