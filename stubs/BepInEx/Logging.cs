// Stand-in for BepInEx's logging (the real mod loader is not available here).
using System;

namespace BepInEx.Logging
{
    /// <summary>Kept for `using Logger = BepInEx.Logging.Logger;` in the plug-in.</summary>
    public static class Logger
    {
    }

    /// <summary>Writes "[Level  :    Source] message" lines to the console as BepInEx does.</summary>
    public class ManualLogSource
    {
        /// <summary>Host side: every line written, for an example or a test to capture.</summary>
        public static event Action<string> LineWritten;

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
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            Console.Out.WriteLine(line);
            LineWritten?.Invoke(line);
        }
    }
}
