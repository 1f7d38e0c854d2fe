// Stand-in for UnityEngine.Application, Screen, SystemInfo (non-graphics part), RuntimePlatform and SystemLanguage.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, IPhonePlayer = 8, Android = 11, LinuxPlayer = 13 }

    public enum SystemLanguage
    {
        Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian,
        Faroese, Finnish, French, German, Greek, Hebrew, Hungarian, Icelandic, Indonesian, Italian, Japanese, Korean,
        Latvian, Lithuanian, Norwegian, Polish, Portuguese, Romanian, Russian, SerboCroatian, Slovak, Slovenian,
        Spanish, Swedish, Thai, Turkish, Ukrainian, Vietnamese, ChineseSimplified, ChineseTraditional, Unknown
    }

    public static partial class Application
    {
        public const string DataDirVariable = "VELRENO_DATA_DIR";

        public static event Action quitting;
        internal static bool sQuitRequested;

        // Files go under VELRENO_DATA_DIR, or ~/.local/share/Velreno when it is unset.
        public static string persistentDataPath
        {
            get
            {
                string aDir = Environment.GetEnvironmentVariable(DataDirVariable);
                if (string.IsNullOrEmpty(aDir))
                    aDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "Velreno");
                Directory.CreateDirectory(aDir);
                return aDir;
            }
        }
        public static string dataPath { get { return AppContext.BaseDirectory.TrimEnd('/', '\\'); } }
        /// <summary>
        /// Always true here, while Unity gives false in the editor outside play mode.
        /// </summary>
        public static bool isPlaying { get { return true; } }
        /// <summary>
        /// Fixed here; Unity reports the version set in the player settings.
        /// </summary>
        public static string version { get { return "1.0"; } }
        public static RuntimePlatform platform
        {
            get { return OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer; }
        }
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>
        /// Only logs the address; Unity hands it to the system to open.
        /// </summary>
        public static void OpenURL(string theUrl) { Debug.Log("OpenURL: " + theUrl); }

        // The player ends its loop at the end of the frame and raises quitting.
        public static void Quit() { sQuitRequested = true; }
        public static void Quit(int theExitCode) { sQuitRequested = true; PlayerHost.SetExitCode(theExitCode); }

        internal static void RaiseQuitting()
        {
            Action aHandlers = quitting;
            if (aHandlers == null) return;
            foreach (Action a in aHandlers.GetInvocationList())
            {
                try { a(); }
                catch (Exception anException) { Debug.LogException(anException); }
            }
        }
        internal static void Reset() { quitting = null; sQuitRequested = false; targetFrameRate = -1; }
    }

    public static partial class Screen
    {
        /// <summary>
        /// The size stays at 1920 by 1080 unless set internally; Unity reports the real screen or
        /// window size.
        /// </summary>
        public static int width { get; internal set; } = 1920;
        public static int height { get; internal set; } = 1080;
    }

    public static partial class SystemInfo
    {
        public static int systemMemorySize { get { return (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024)); } }
        public static string operatingSystem { get { return Environment.OSVersion.ToString(); } }
        public static string deviceModel { get { return Environment.MachineName; } }
    }
}
