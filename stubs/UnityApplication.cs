// Stand-in for the Unity engine: Application, Debug (console and Application.logMessageReceived),
// Screen (a fixed 1280x800) and SystemInfo (real values of this machine).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    /// <summary>
    /// Unity's LogType also has Assert, with the value 1, which this stub leaves out, so nothing
    /// logged here can carry that type.
    /// </summary>
    public enum LogType { Error = 0, Warning = 2, Log = 3, Exception = 4 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        /// <summary>Extra: every URL passed to OpenURL, oldest first.</summary>
        public static readonly List<string> openedURLs = new List<string>();

        public static string dataPath => Player.DataPath;
        public static string persistentDataPath
        {
            get
            {
                var path = Player.PersistentDataPath;
                Directory.CreateDirectory(path);
                return path;
            }
        }
        /// <summary>
        /// A fixed "1.0" here, where Unity returns the version set in the project's player
        /// settings.
        /// </summary>
        public static string version => "1.0";

        /// <summary>Prints "OpenURL: url" and records the URL in openedURLs.</summary>
        public static void OpenURL(string url)
        {
            // Unity hands the URL to the operating system to open; this stub opens nothing and
            // only prints and records it.
            Console.WriteLine("OpenURL: " + url);
            openedURLs.Add(url);
        }

        /// <summary>Sets Player.QuitRequested; the host's loop decides when to stop.</summary>
        public static void Quit() => Player.QuitRequested = true;

        internal static void RaiseLog(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    public static class Debug
    {
        public static void Log(object message) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);

        public static void LogException(Exception exception)
        {
            lock (Player.Exceptions) Player.Exceptions.Add(exception);
            string condition = exception.GetType().Name + ": " + exception.Message;
            Console.Error.WriteLine(condition + "\n" + exception.StackTrace);
            Application.RaiseLog(condition, exception.StackTrace ?? "", LogType.Exception);
        }

        static void Write(LogType type, object message)
        {
            string text = message == null ? "Null"
                : message is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture)
                : message.ToString();
            string stackTrace = type == LogType.Log ? "" : Environment.StackTrace;
            if (type == LogType.Log) Console.WriteLine(text);
            else Console.Error.WriteLine((type == LogType.Warning ? "Warning: " : "Error: ") + text);
            Application.RaiseLog(text, stackTrace, type);
        }
    }

    public static class Screen
    {
        public static int width => 1280;
        public static int height => 800;
    }

    public static class SystemInfo
    {
        public static string processorType
        {
            get
            {
                try
                {
                    var line = File.Exists("/proc/cpuinfo") ? File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("model name")) : null;
                    if (line != null) return line.Substring(line.IndexOf(':') + 1).Trim();
                }
                catch (IOException) { }
                return Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? RuntimeInformation.ProcessArchitecture.ToString();
            }
        }
    }
}
