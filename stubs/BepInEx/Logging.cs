// Stand-in for the BepInEx loader: log sources, written as "[Level:Source] message" to the console and BepInEx/LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }

    public static class Logger
    {
        private static readonly object Lock = new object();
        private static StreamWriter _file;

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void OpenLogFile(string path)
        {
            lock (Lock)
            {
                _file?.Dispose();
                _file = new StreamWriter(path, false) { AutoFlush = true };
            }
        }

        internal static void Write(LogLevel level, string source, object data, bool toConsole = true)
        {
            // BepInEx pads the level to seven characters and the source name to ten, but this stub
            // writes both unpadded.
            string line = $"[{level}:{source}] {data}";
            lock (Lock)
            {
                if (toConsole) Console.WriteLine(line);
                _file?.WriteLine(line);
            }
        }
    }
}
