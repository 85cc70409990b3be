// Stand-in for BepInEx's logging: a named source writing "[Level  :Source] message" lines to
// stdout and BepInEx/LogOutput.log.
using System;
using System.IO;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        private static readonly object Gate = new object();
        private static StreamWriter _file;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        /// <summary>
        /// Writes straight to the console and the log file here, while in BepInEx a source only
        /// raises LogEvent and the registered log listeners do the writing.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            string line = $"[{level,-7}:{SourceName,10}] {data}";
            lock (Gate)
            {
                Console.WriteLine(line);
                try
                {
                    if (_file == null)
                    {
                        Directory.CreateDirectory(Paths.BepInExRootPath);
                        _file = new StreamWriter(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), false) { AutoFlush = true };
                    }
                    _file.WriteLine(line);
                }
                catch (IOException e) { Console.WriteLine($"[Error  :   BepInEx] LogOutput.log not written: {e.Message}"); }
            }
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);

        // The next line opens the log file again, under the current Paths.
        internal static void CloseLogFile()
        {
            lock (Gate)
            {
                _file?.Dispose();
                _file = null;
            }
        }
    }
}
